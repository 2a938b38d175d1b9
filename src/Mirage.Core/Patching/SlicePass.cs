using System.Security;

namespace Mirage.Core.Patching;

/// <summary>
/// The rules of a versioned (new-client) update pass: which manifest to trust, whether the disk
/// holds it, and which packs have gone stale.
/// </summary>
public static class SlicePass
{
    /// <summary>Largest manifest accepted.</summary>
    public const int MaxManifestBytes = 32 * 1024 * 1024;

    /// <summary>The Windows disk-full code, as the HResult of the IOException that reports it.</summary>
    public const int DiskFullHResult = unchecked((int)0x80070070);

    /// <summary>Remembers the version of the last complete pass, in one small file.</summary>
    public sealed class VersionStore(string path)
    {
        /// <summary>The remembered version, or null when none is.</summary>
        public string? Read()
        {
            try { return File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } v ? v : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        public void Remember(string version)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path + ".tmp", version);
            File.Move(path + ".tmp", path, true);
        }
    }

    /// <summary>Disk bytes a plan needs: each download, and a piece's unpacked files beside its zip.</summary>
    public static long BytesNeeded(PatchPlan plan) =>
        plan.ToDownload.Sum(f => f.Size + (SliceManifest.IsUnpacked(f) ? f.UnpackedSize ?? 0 : 0));

    /// <summary>Throws the disk-full IOException when <paramref name="needed"/> is more than is free.</summary>
    public static void EnsureRoom(long needed, long available)
    {
        if (needed > available)
            throw new IOException($"The update needs {needed} bytes and {available} are free.", DiskFullHResult);
    }

    /// <summary>Deletes the pack zips under packs/ that the manifest no longer lists; returns how many.</summary>
    public static int RemoveStalePacks(string clientDirectory, PatchManifest manifest)
    {
        var packs = Path.Combine(clientDirectory, "packs");
        if (!Directory.Exists(packs)) return 0;
        var listed = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        foreach (var zip in Directory.EnumerateFiles(packs, "*.zip"))
        {
            if (listed.Contains("packs/" + Path.GetFileName(zip))) continue;
            try { File.Delete(zip); removed++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// The manifest, once its signature verifies with one of <paramref name="trustedKeys"/>, its
    /// entries are well formed (server object names are allowed here) and its version is not older
    /// than <paramref name="lastVersion"/>.
    /// </summary>
    public static PatchManifest Trust(byte[] bytes, string signature, IEnumerable<string> trustedKeys, string? lastVersion)
    {
        if (bytes.Length > MaxManifestBytes)
            throw new InvalidDataException("Manifest is implausibly large.");
        if (!ManifestSigner.Verify(bytes, signature, trustedKeys))
            throw new SecurityException("The new client's manifest failed signature verification. Nothing was changed.");
        var manifest = PatchManifest.FromBytes(bytes);
        CheckEntries(manifest, allowServerObjects: true);
        if (lastVersion is not null && IsOlder(manifest.Version, lastVersion))
            throw new SecurityException($"The new client's manifest {manifest.Version} is older than {lastVersion}.");
        return manifest;
    }

    /// <summary>
    /// Refuses an entry with an unsafe path or a malformed hash or size, and one naming a server
    /// object unless <paramref name="allowServerObjects"/> (only the new client's manifest may).
    /// </summary>
    public static void CheckEntries(PatchManifest manifest, bool allowServerObjects)
    {
        foreach (var file in manifest.Files)
        {
            if (!SafePath.IsValidRelative(file.Path))
                throw new SecurityException($"Manifest contains an unsafe path: {file.Path}");
            // 64 is the hex length of a SHA-256 digest, 32 bytes at two characters each.
            if (file.Sha256.Length != 64 || file.Size < 0)
                throw new InvalidDataException($"Manifest entry is malformed: {file.Path}");
            if (file.Url != null && !allowServerObjects)
                throw new SecurityException($"Manifest entry names a server object, which only the new client's manifest may: {file.Path}");
        }
    }

    private static bool IsOlder(string version, string last) =>
        Version.TryParse(version, out var v) && Version.TryParse(last, out var l)
            ? v < l
            : string.CompareOrdinal(version, last) < 0;
}
