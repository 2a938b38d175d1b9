using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace Mirage.Core.Patching;

/// Puts a pack piece where the game looks for it - a folder of loose files.
public static class PieceExtractor
{
    public const string AssetsDirectory = "assets";
    public const string TempDirectory = ".tmp";

    /// The sidecar index of a pack's zip, in the pack directory, named like it without `.zip`.
    public static string IndexPath(string sliceDirectory, PatchFile piece)
    {
        // The piece path must end in ".zip", or the slice throws. For example, "packs/a.zip" gives
        // "packs/a" plus the index extension.
        return SafePath.Combine(sliceDirectory,
            piece.Path[..^".zip".Length] + PieceIndex.Extension);
    }

    /// True only when the sidecar index records this exact zip - the carry-over check: a
    /// sibling index, an older piece, a missing index is "not installed". No zip is read;
    /// launching does not slow down with the library.
    public static bool IsInstalled(string sliceDirectory, PatchFile piece)
    {
        try
        {
            var index = IndexPath(sliceDirectory, piece);
            // The size cap is checked before the read, so an oversized sidecar never reaches
            // memory.
            if (!File.Exists(index) || new FileInfo(index).Length > PieceIndex.MaximumLength)
                return false;
            var parsed = PieceIndex.Parse(File.ReadAllText(index));
            return string.Equals(parsed.ZipSha256, piece.Sha256, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// Checks every entry against the piece's index; if it all matches, writes the files
    /// into the pack, removes files the previous version of the pack had but this one does
    /// not, and deletes the zip.
    public static Result Install(string sliceDirectory, PatchFile piece)
    {
        var stem = Path.GetFileNameWithoutExtension(piece.Path);
        var zipPath = SafePath.Combine(sliceDirectory, piece.Path);
        // The temp folder is per stem, so pieces with different stems never share one.
        var tempRoot = SafePath.Combine(sliceDirectory, TempDirectory + "/" + stem);
        var assets = SafePath.Combine(sliceDirectory, AssetsDirectory);
        var indexPath = IndexPath(sliceDirectory, piece);
        var pendingIndex = indexPath + ".pending";

        try
        {
            // Leftovers from an interrupted run are cleared so they cannot mix with this
            // extraction.
            if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
            if (File.Exists(pendingIndex)) File.Delete(pendingIndex);

            (PieceIndex index, Dictionary<string, ZipArchiveEntry> byName) ParseAndVerify()
            {
                using var zip = ZipFile.OpenRead(zipPath);
                var parsed = CheckAndReadIndex(zip, piece, new FileInfo(zipPath).Length, stem);
                var entries = zip.Entries
                    .Where(e => e.FullName != PieceIndex.EntryName)
                    .ToDictionary(e => e.FullName, StringComparer.Ordinal);
                foreach (var f in parsed.Files)
                {
                    var temp = SafePath.Combine(tempRoot, f.Path);
                    // This lookup cannot miss, because CheckAndReadIndex already proved that every
                    // index path is an entry of the zip.
                    var wrote = ExtractVerified(entries[f.Path], f, temp);
                    // A mismatch gets one more pass. FileMode.Create overwrites the first copy,
                    // and a second mismatch rejects the whole piece.
                    if (!wrote && !ExtractVerified(entries[f.Path], f, temp))
                    {
                        throw new InvalidDataException(
                            $"piece {stem}: {f.Path} does not match its hash");
                    }
                }
                return (parsed, entries);
            }

            // Everything is verified and written to temp before assets is touched. The zip is
            // closed when this call returns.
            var (parsedIndex, _) = ParseAndVerify();
            // The old index is read before the pending index replaces it. It is the only record of
            // which files the previous version owned.
            var oldIndex = File.Exists(indexPath) ? TryParse(indexPath) : null;
            // The new sidecar stays pending until every file is in place. Until the rename below,
            // the old sidecar still names the old zip, so IsInstalled reports this piece as not
            // installed.
            File.WriteAllText(pendingIndex,
                new PieceIndex(parsedIndex.Files, piece.Sha256).ToText());

            foreach (var f in parsedIndex.Files)
            {
                var target = SafePath.Combine(assets, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrite replaces the file the previous version of the pack left there.
                File.Move(SafePath.Combine(tempRoot, f.Path), target, true);
            }

            var removed = 0;
            if (oldIndex != null)
            {
                // This comparison ignores case, so a file whose name changed only in case is not
                // deleted right after its new copy was moved in.
                var keep = new HashSet<string>(parsedIndex.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                foreach (var stale in oldIndex.Files.Where(f => !keep.Contains(f.Path)))
                    removed += DeleteAsset(assets, stale.Path);
            }

            // The sidecar is committed before the zip is deleted, so a zip never disappears
            // without an index that names it.
            File.Move(pendingIndex, indexPath, true);
            // A piece with no files never made its temp folder.
            if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
            File.Delete(zipPath);
            return new Result(parsedIndex.Files.Count, parsedIndex.Files.Sum(f => f.Size), removed);
        }
        catch (InvalidDataException)
        {
            // A content error means the zip itself is bad, so the zip is deleted too. An IO error
            // keeps the zip for another attempt.
            Cleanup(tempRoot, pendingIndex, zipPath);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Cleanup(tempRoot, pendingIndex, null);
            throw;
        }
    }

    /// The piece's own description, from its open zip - the same checks Install makes, for
    /// the same reason: before their number speaks.
    public static Description Describe(string zipPath)
    {
        var stem = Path.GetFileNameWithoutExtension(zipPath);
        using var zip = ZipFile.OpenRead(zipPath);
        var entries = zip.Entries.Where(e => e.FullName != PieceIndex.EntryName).ToList();
        // Count and size come from the zip itself, so the manifest checks pass by construction.
        // The index, size and hash checks still apply.
        var piece = new PatchFile
        {
            Path = "packs/" + Path.GetFileName(zipPath),
            Entries = entries.Count,
            UnpackedSize = Math.Max(1, entries.Sum(e => e.Length)),
        };
        var index = CheckAndReadIndex(zip, piece, new FileInfo(zipPath).Length, stem);
        var byName = entries.ToDictionary(e => e.FullName, StringComparer.Ordinal);
        foreach (var f in index.Files)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var s = byName[f.Path].Open();
            var buffer = new byte[81920];
            long count = 0;
            int n;
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
            {
                count += n;
                if (count > f.Size)
                    throw new InvalidDataException("piece entry " + f.Path + ": more bytes than declared");
                hash.AppendData(buffer, 0, n);
            }
            var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
            // A short stream fails here, just as a long one fails inside the loop.
            if (count != f.Size || !string.Equals(digest, f.Sha256, StringComparison.Ordinal))
                throw new InvalidDataException($"piece {stem}: {f.Path} does not match its hash");
        }
        return new Description(index.Files.Count, index.Files.Sum(f => f.Size));
    }

    /// The piece's shape, checked: the index is inside the zip, there is exactly one, its size
    /// is what the manifest claims, and the zip carries nothing the index does not account for.
    private static PieceIndex CheckAndReadIndex(
        ZipArchive zip, PatchFile piece, long zipLength, string name)
    {
        if (piece.Entries is not { } count || piece.UnpackedSize is not { } total)
        {
            throw new InvalidDataException(
                $"piece {name}: the manifest gives no entry count / unpacked size");
        }

        foreach (var entry in zip.Entries)
        {
            // The index entry is exempt from the path check, and its count is enforced below.
            if (!PieceEntryPath.IsSafe(entry.FullName) && entry.FullName != PieceIndex.EntryName)
                throw new InvalidDataException($"piece {name}: unsafe entry path");
        }
        if (zip.Entries.GroupBy(e => e.FullName, StringComparer.Ordinal).Any(g => g.Count() > 1))
            throw new InvalidDataException($"piece {name}: repeated entry name");

        var files = zip.Entries.Where(e => e.FullName != PieceIndex.EntryName).ToList();
        if (files.Count != count)
            throw new InvalidDataException($"piece {name}: {files.Count} entries, the manifest says {count}");

        var declared = files.Sum(e => e.Length);
        // the manifest's size is a claim; what it buys us is stopping the extraction - and a
        // sane ratio check, so a tiny body cannot declare whatever it likes
        if (declared > total || declared > zipLength * 64L)
            throw new InvalidDataException($"piece {name}: declared size {declared} over its limit");

        var indexEntries = zip.Entries.Where(e => e.FullName == PieceIndex.EntryName).ToList();
        if (indexEntries.Count != 1)
            throw new InvalidDataException($"piece {name}: {indexEntries.Count} {PieceIndex.EntryName} entries");
        var indexEntry = indexEntries[0];
        // The declared length is only a header value. LimitedRead still enforces the limit on the
        // bytes actually read.
        if (indexEntry.Length > PieceIndex.MaximumLength)
            throw new InvalidDataException($"piece {name}: index too large");

        string text;
        using (var s = indexEntry.Open())
        using (var reader = new StreamReader(LimitedRead(s, PieceIndex.MaximumLength, name)))
            text = reader.ReadToEnd();

        var index = PieceIndex.Parse(text);
        // An index inside the zip must not name a zip. Only the installed sidecar written at
        // commit carries the zip hash, and IsInstalled relies on that hash.
        if (index.ZipSha256 != null)
            throw new InvalidDataException($"piece {name}: index names a zip");
        var zipNames = new HashSet<string>(files.Select(e => e.FullName), StringComparer.Ordinal);
        if (index.Files.Count != files.Count || index.Files.Any(f => !zipNames.Contains(f.Path)))
            throw new InvalidDataException($"piece {name}: index and zip entries differ");
        var bySize = files.ToDictionary(e => e.FullName, e => e.Length, StringComparer.Ordinal);
        if (index.Files.Any(f => bySize[f.Path] != f.Size))
            throw new InvalidDataException($"piece {name}: index and zip sizes differ");
        return index;
    }

    /// Copies one file out of the zip into `dest`, counting its bytes and hashing it in one
    /// pass. False = the contents do not match the index (the caller cleans up). True/false,
    /// never throw for a mismatch - but the size cap fails hard, so nothing fills the disk.
    private static bool ExtractVerified(ZipArchiveEntry entry, PieceIndex.Entry f, string dest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var s = entry.Open();
        using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long count = 0;
        int n;
        while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
        {
            count += n;
            if (count > f.Size) // a longer stream than was declared is an error, not a detail
                throw new InvalidDataException("piece entry " + f.Path + ": more bytes than declared");
            hash.AppendData(buffer, 0, n);
            output.Write(buffer, 0, n);
        }
        // A stream shorter than declared is a mismatch, not an error.
        if (count != f.Size) return false;
        return string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), f.Sha256,
            StringComparison.Ordinal);
    }

    /// A copy of a stream that raises rather than passing `max` bytes into memory - how the
    /// index entry is read without trusting its declared length.
    private static Stream LimitedRead(Stream s, int max, string name)
    {
        var mem = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The limit covers the total across all reads, not each chunk.
            if (mem.Length + n > max)
                throw new InvalidDataException($"piece {name}: index larger than declared");
            mem.Write(buffer, 0, n);
        }
        mem.Position = 0;
        return mem;
    }

    /// Before an update: removes the files of every pack whose body does not stay, and its
    /// sidecar index. Returns how many files were removed.
    public static int RemoveStale(string sliceDirectory, PatchManifest m)
    {
        var packs = Path.Combine(sliceDirectory, "packs");
        if (!Directory.Exists(packs)) return 0;
        var keep = new HashSet<string>(
            m.Files.Where(SliceManifest.IsUnpacked).Select(f => Path.GetFileNameWithoutExtension(f.Path)),
            StringComparer.OrdinalIgnoreCase);
        var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stale = new List<(string Sidecar, PieceIndex Index)>();
        foreach (var sidecar in Directory.EnumerateFiles(packs, "*" + PieceIndex.Extension))
        {
            var index = TryParse(sidecar);
            // An unreadable sidecar is neither kept nor removed, and its files stay.
            if (index is null) continue;
            // The files of packs that stay are collected first, so a file shared with a kept pack
            // survives.
            if (keep.Contains(Path.GetFileNameWithoutExtension(sidecar)))
            {
                foreach (var f in index.Files) current.Add(f.Path);
                continue;
            }
            stale.Add((sidecar, index));
        }
        var assets = Path.Combine(sliceDirectory, AssetsDirectory);
        var count = 0;
        foreach (var (sidecar, index) in stale)
        {
            foreach (var f in index.Files.Where(f => !current.Contains(f.Path)))
                count += DeleteAsset(assets, f.Path);
            TryDeleteFile(sidecar);
        }
        return count;
    }

    /// <summary>
    /// This returns 1 or 0 for the removal count. Any listed failure counts as nothing removed and
    /// never throws.
    /// </summary>
    private static int DeleteAsset(string assets, string rel)
    {
        try
        {
            var path = SafePath.Combine(assets, rel);
            if (!File.Exists(path)) return 0;
            File.Delete(path);
            return 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return 0;
        }
    }

    private static PieceIndex? TryParse(string path)
    {
        try
        {
            if (new FileInfo(path).Length > PieceIndex.MaximumLength) return null;
            return PieceIndex.Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Cleanup(string tempRoot, string pending, string? zip)
    {
        try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        TryDeleteFile(pending);
        if (zip != null) TryDeleteFile(zip);
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public sealed record Result(int Files, long Bytes, int Removed);
    /// The piece's own statement about itself: what its index speaks for.
    public sealed record Description(int Entries, long UnpackedSize);
}
