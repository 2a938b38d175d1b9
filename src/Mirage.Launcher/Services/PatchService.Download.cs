using Mirage.Core.Patching;

namespace Mirage.Launcher.Services;

public sealed partial class PatchService
{
    /// <summary>
    /// Downloads one file into its part file, resuming from what an earlier attempt kept, checks
    /// its SHA-256 and moves it over the target. <paramref name="pauseToken"/> stops the attempt
    /// for a pause; the part stays for the resume.
    /// </summary>
    private async Task DownloadOneAsync(PatchFile file, Action<long, int> onProgress,
        CancellationToken ct, CancellationToken pauseToken)
    {
        var target = SafePath.Combine(_clientDir, file.Path);
        var tmp = target + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var url = file.Url is { } slice ? new Uri(PatchBase, slice) : new Uri(PatchBase, Uri.EscapeDataString(file.Path).Replace("%2F", "/"));

        var kept = KeptBytes(file, tmp);
        onProgress(kept, 0);
        using (var both = CancellationTokenSource.CreateLinkedTokenSource(ct, pauseToken))
            await FetchAsync(file, url, tmp, kept, onProgress, both.Token).ConfigureAwait(false);

        if (!string.Equals(await Hashing.Sha256FileAsync(tmp, ct).ConfigureAwait(false), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Forget(file, tmp);
            throw new InvalidDataException($"{file.Path} does not match the manifest's hash.");
        }
        File.Move(tmp, target, true);
        _parts.Remove(file.Path);
    }
}
