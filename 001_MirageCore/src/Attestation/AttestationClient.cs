using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirage.Core.Attestation;

public sealed record AttestRequest
{
    public string ClientVersion { get; init; } = "";
    public string ManifestSha256 { get; init; } = "";

    /// <summary>
    /// Attributed names stay fixed whatever naming policy the serializer options apply to the other
    /// properties.
    /// </summary>
    [JsonPropertyName("launcherSha256")]
    public string LauncherSha256 { get; init; } = "";

    [JsonPropertyName("moduleSha256")]
    public string ModuleSha256 { get; init; } = "";

    [JsonPropertyName("gameSha256")]
    public string GameSha256 { get; init; } = "";

    public string ResourceSha256 { get; init; } = "";

    [JsonPropertyName("characterResourceSha256")]
    public string CharacterResourceSha256 { get; init; } = "";
    public string LauncherGuardChecksum { get; init; } = "";
    public string HardwareId { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string InterfaceVersion { get; init; } = "";
    public int? LauncherHealthAgeSeconds { get; init; }
    public string Nonce { get; init; } = "";
}

public sealed record AttestResponse
{
    /// <summary>
    /// A payload lacking these fields reads as not attested with a Block policy, although Reason
    /// still says "ok".
    /// </summary>
    public bool Attested { get; init; }
    public string Reason { get; init; } = "ok";
    public AttestPolicy Policy { get; init; } = AttestPolicy.Block;
    public string Message { get; init; } = "";
    public string Token { get; init; } = "";
    public DateTimeOffset? ExpiresAt { get; init; }
}
