using Mirage.Core.Patching;

namespace Mirage.Core.Attestation;

/// <summary>
/// A pluggable client-integrity module: it inspects a client install against a patch
/// manifest, then attests the resulting report.
/// </summary>
public interface IIntegrityModule
{
    /// <summary>The module interface version this implementation speaks.</summary>
    Version InterfaceVersion { get; }

    /// <summary>Inspects the client in <paramref name="clientDirectory"/> against <paramref name="manifest"/>.</summary>
    Task<IntegrityReport> InspectAsync(
        string clientDirectory,
        PatchManifest manifest,
        CancellationToken ct,
        int? launcherHealthAgeSeconds = null,
        string? launcherGuardChecksum = null);

    /// <summary>Turns an inspection report into an attestation verdict.</summary>
    Task<AttestationResult> AttestAsync(IntegrityReport report, CancellationToken ct);
}
