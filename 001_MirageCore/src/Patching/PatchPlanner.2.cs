namespace Mirage.Core.Patching;

public sealed record PatchPlan(
    IReadOnlyList<PatchFile> ToDownload,
    long BytesToDownload,
    int TotalFiles)
{
    public bool IsUpToDate => ToDownload.Count == 0;

    /// <summary>How many files had their hash checked during planning.</summary>
    public int HashedFiles { get; init; }

    /// <summary>Files confirmed matching the manifest, by relative path -> the confirmed hash.</summary>
    public IReadOnlyDictionary<string, string> Confirmed { get; init; } = new Dictionary<string, string>();
}

public static class PatchPlanner
{
    /// <summary>
    /// Decide which files need downloading. A file is downloaded if it doesn't exist or its
    /// size differs from the manifest (cheap stat check). Otherwise, when
    /// <paramref name="mustHash"/> is given and does not match the path, and
    /// <paramref name="installed"/> records the manifest's hash for that path, the file is
    /// trusted without hashing. The rest are hashed to detect silent corruption, with
    /// progress reporting.
    /// </summary>
    public static async Task<PatchPlan> PlanAsync(
        PatchManifest manifest,
        string clientRoot,
        Func<string, CancellationToken, Task<string>> hashFile,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default,
        Func<string, bool>? mustHash = null,
        IReadOnlyDictionary<string, string>? installed = null)
    {
        // needs is filled in by both passes; the final loop keeps manifest order in the download
        // list.
        var needs = new bool[manifest.Files.Count]; // index-aligned with manifest.Files
        var toHash = new List<int>(); // indices into manifest.Files needing a hash check
        // Keys compare case-insensitively, to match how paths are looked up on Windows.
        var confirmed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            PatchFile file = manifest.Files[i];
            string localPath = SafePath.Combine(clientRoot, file.Path);

            // A missing file or one with a different size is queued for download without being
            // hashed.
            bool stat = System.IO.File.Exists(localPath) && new FileInfo(localPath).Length == file.Size;
            if (!stat)
            {
                needs[i] = true;
                continue;
            }
            // A hash recorded at install time can stand in for rehashing only when mustHash
            // exempts the path and the hashes match.
            if (mustHash is not null
                && !mustHash(file.Path)
                && installed is not null
                && installed.TryGetValue(file.Path, out string? recordedHash)
                && string.Equals(recordedHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                confirmed[file.Path] = file.Sha256;
                continue;
            }
            toHash.Add(i);
        }

        for (int n = 0; n < toHash.Count; n++)
        {
            ct.ThrowIfCancellationRequested();
            PatchFile file = manifest.Files[toHash[n]];
            string localHash = await hashFile(SafePath.Combine(clientRoot, file.Path), ct).ConfigureAwait(false);
            if (string.Equals(localHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                confirmed[file.Path] = file.Sha256;
            }
            else
            {
                needs[toHash[n]] = true;
            }
            // Progress counts only files that actually get hashed, not the whole manifest.
            progress?.Report((n + 1, toHash.Count));
        }

        var toDownload = new List<PatchFile>();
        long totalBytes = 0;
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            if (needs[i])
            {
                toDownload.Add(manifest.Files[i]);
                // The total uses manifest sizes, not the sizes of the local files.
                totalBytes += manifest.Files[i].Size;
            }
        }
        return new PatchPlan(toDownload, totalBytes, manifest.Files.Count)
        {
            HashedFiles = toHash.Count,
            Confirmed = confirmed,
        };
    }
}
