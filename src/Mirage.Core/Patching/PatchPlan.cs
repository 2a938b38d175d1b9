namespace Mirage.Core.Patching;

public sealed record PatchPlan(IReadOnlyList<PatchFile> ToDownload, long BytesToDownload, int TotalFiles)
{
    public bool IsUpToDate => ToDownload.Count == 0;

    /// <summary>
    /// how many of the files on disk at the right size had to be hashed to be sure of
    /// them; the rest were trusted from the install record
    /// </summary>
    public int HashedFiles { get; init; }

    /// <summary>
    /// every file found good on disk, by path, with its hash, so the launcher can record
    /// them as installed without reading them again
    /// </summary>
    public IReadOnlyDictionary<string, string> Confirmed { get; init; }
        = new Dictionary<string, string>();
}
