using System.Text.Json.Serialization;

namespace Mirage.Core.Attestation;

/// <summary>Server response policy. Written as strings.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AttestPolicy
{
    /// <summary>Allow.</summary>
    Allow,
    /// <summary>Maintenance time.</summary>
    Maintenance,
    /// <summary>Block.</summary>
    Block,
    /// <summary>Refused on the client side: the check could not run or the server did not answer.</summary>
    Refuse,
    /// <summary>No policy was read.</summary>
    Unknown,
}

/// <summary>
/// Attestation request sent to the server.
/// </summary>
public sealed partial record AttestRequest
{
    /// <summary>Client version.</summary>
    public string ClientVersion { get; init; } = "";

    /// <summary>Manifest SHA-256.</summary>
    public string ManifestSha256 { get; init; } = "";

    /// <summary>Resource file SHA-256.</summary>
    public string ResourceSha256 { get; init; } = "";

    /// <summary>Launcher guard checksum.</summary>
    public string LauncherGuardChecksum { get; init; } = "";

    /// <summary>Interface version.</summary>
    public string InterfaceVersion { get; init; } = "";

    /// <summary>Age of the launcher's last health update in seconds. <c>null</c> = not captured.</summary>
    public int? LauncherHealthAgeSeconds { get; init; }

    /// <summary>Anti-replay nonce.</summary>
    public string Nonce { get; init; } = "";
}

/// <summary>Attestation response from the server.</summary>
public sealed partial record AttestResponse
{
    /// <summary>
    /// False when the field is absent from the response.
    /// </summary>
    public bool Attested { get; init; }
    /// <summary>
    /// Defaults to "ok" only when the field is absent. This default does not depend on Attested.
    /// </summary>
    public string Reason { get; init; } = "ok";
    /// <summary>
    /// Defaults to Block, so a response without a policy deserializes as blocking. The enum is read
    /// and written by member name, so renaming a member changes the accepted strings.
    /// </summary>
    public AttestPolicy Policy { get; init; } = AttestPolicy.Block;
    public string Message { get; init; } = "";
    /// <summary>
    /// Null when the response carries no expiry.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}
