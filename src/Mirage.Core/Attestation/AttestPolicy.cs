/*
 * Defines fixed lowercase, hyphen-separated string codes for attestation outcomes: one "ok" code,
 * the rest naming hash mismatches, unsupported versions or interfaces, replayed nonces, malformed
 * or unconfigured input, and launcher health or guard problems.
 */
namespace Mirage.Core.Attestation;

/// <summary>Machine-readable reason codes.</summary>
public static class AttestReason
{
    /// <summary>
    /// These are const fields, so each string is compiled into every caller; changing one means
    /// rebuilding all consumers.
    /// </summary>
    public const string Ok = "ok";
    public const string ManifestMismatch = "manifest-mismatch";
    public const string LauncherMismatch = "launcher-hash-mismatch";
    public const string ModuleMismatch = "module-hash-mismatch";
    public const string GameMismatch = "game-hash-mismatch";
    public const string ResourceMismatch = "resource-hash-mismatch";
    public const string CharacterResourceMismatch = "character-resource-hash-mismatch";
    public const string VersionUnsupported = "version-unsupported";
    public const string InterfaceUnsupported = "interface-unsupported";
    public const string NonceReplayed = "nonce-replayed";
    public const string Malformed = "malformed";
    public const string NotConfigured = "not-configured";
    public const string LauncherHealthStale = "launcher-health-stale";
    public const string LauncherGuardChecksumMismatch = "launcherguard-checksum-mismatch";
}
