/*
 * Records describing the result of checking a client's files. FileFinding marks one file as
 * matching or not, with its expected and found values. IntegrityReport bundles build hashes with
 * the list of findings. AttestationResult carries the verdict and reason, plus an optional token
 * and expiry.
 */
namespace Mirage.Core.Attestation;

public sealed record FileFinding(string Path, bool Ok, string? Expected, string? Found)
{
    /// <summary>
    /// Found is left null and Ok false when the file was not present.
    /// </summary>
    public static FileFinding Missing(string path, string expected) => new(path, false, expected, null);
}

public sealed record IntegrityReport
{
    public required string ClientVersion { get; init; }
    public required string ManifestSha256 { get; init; }

    /// <summary>What the client health beacon last reported, not an on-demand check.</summary>
    public required string LauncherSha256 { get; init; }
    public required string ModuleSha256 { get; init; }

    public required string GameSha256 { get; init; }
    public required string ResourceSha256 { get; init; }

    public required string CharacterResourceSha256 { get; init; }
    public int? LauncherHealthAgeSeconds { get; init; }
    public string LauncherGuardChecksum { get; init; } = "";
    public required IReadOnlyList<FileFinding> Files { get; init; }
    /// <summary>
    /// True for an empty Files list, because All over no items succeeds.
    /// </summary>
    public bool AllMatched => Files.All(f => f.Ok);
    public IEnumerable<FileFinding> Problems => Files.Where(f => !f.Ok);
}

public sealed record AttestationResult(
    bool Attested, string Reason, AttestPolicy Policy, string? Message,
    string? Token, DateTimeOffset? ExpiresAt);
