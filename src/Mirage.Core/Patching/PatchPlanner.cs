namespace Mirage.Core.Patching;

public static class PatchPlanner
{
    /// <summary>
    /// progress reports (files hashed so far, files to hash). installed maps a path to the
    /// hash recorded when it was installed; a file of the right size whose record matches
    /// the manifest is trusted without hashing only when mustHash is given and says so
    /// </summary>
    public static async Task<PatchPlan> PlanAsync(PatchManifest manifest, string clientRoot,
        Func<string, CancellationToken, Task<string>> hashFile,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default, Func<string, bool>? mustHash = null,
        IReadOnlyDictionary<string, string>? installed = null)
    {
        var needs = new bool[manifest.Files.Count];
        var toHash = new List<int>();
        // paths that differ only in case land on one entry, and the later file of the manifest
        // wins.
        var confirmed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = manifest.Files[i];
            var localPath = SafePath.Combine(clientRoot, file.Path);
            // unpacked files are never hashed here, so they never count in HashedFiles.
            if (SliceManifest.IsUnpacked(file))
            {
                // an unpacked file is good only where its record matches and its pieces are in place
                if (installed != null && installed.TryGetValue(file.Path, out var last)
                    && string.Equals(last, file.Sha256, StringComparison.OrdinalIgnoreCase)
                    && PieceExtractor.IsInstalled(clientRoot, file))
                    confirmed[file.Path] = file.Sha256;
                else
                    needs[i] = true;
            }
            else if (!File.Exists(localPath) || new FileInfo(localPath).Length != file.Size)
                needs[i] = true;
            else if (mustHash != null && !mustHash(file.Path)
                && installed != null && installed.TryGetValue(file.Path, out var known)
                && string.Equals(known, file.Sha256, StringComparison.OrdinalIgnoreCase))
                confirmed[file.Path] = file.Sha256;
            else
                toHash.Add(i);
        }
        // hashing waits until the scan is done so the total is known; with 3 to hash, progress
        // reports (1, 3), (2, 3) and (3, 3).
        var hashed = 0;
        while (hashed < toHash.Count)
        {
            ct.ThrowIfCancellationRequested();
            var file = manifest.Files[toHash[hashed]];
            var hash = await hashFile(SafePath.Combine(clientRoot, file.Path), ct).ConfigureAwait(false);
            // compared without regard to case, so a hash in uppercase hex still matches.
            if (string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                confirmed[file.Path] = file.Sha256;
            else
                needs[toHash[hashed]] = true;
            hashed++;
            progress?.Report((hashed, toHash.Count));
        }
        var needed = new List<PatchFile>();
        // long, so sizes above 2 GB add up without overflow.
        long bytes = 0;
        for (var i = 0; i < manifest.Files.Count; i++)
            if (needs[i]) { needed.Add(manifest.Files[i]); bytes += manifest.Files[i].Size; }

        return new PatchPlan(needed, bytes, manifest.Files.Count)
        {
            HashedFiles = toHash.Count,
            Confirmed = confirmed,
        };
    }
}
