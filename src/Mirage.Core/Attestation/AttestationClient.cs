/*
 * Request and response records for an attestation call: the request carries four hash strings and
 * two machine identifiers, and the response carries a token.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirage.Core.Attestation;

public sealed partial record AttestRequest
{
    [JsonPropertyName("launcherSha256")]
    public string LauncherSha256 { get; init; } = "";

    [JsonPropertyName("moduleSha256")]
    public string ModuleSha256 { get; init; } = "";

    [JsonPropertyName("gameSha256")]
    public string GameSha256 { get; init; } = "";

    [JsonPropertyName("characterResourceSha256")]
    public string CharacterResourceSha256 { get; init; } = "";
    /// <summary>
    /// With no JsonPropertyName, this property and MachineId are serialized under their C# names
    /// unless the serializer options set a naming policy.
    /// </summary>
    public string HardwareId { get; init; } = "";
    public string MachineId { get; init; } = "";
}

public sealed partial record AttestResponse
{
    /// <summary>Attestation token; empty when the payload lacks it.</summary>
    public string Token { get; init; } = "";
}
