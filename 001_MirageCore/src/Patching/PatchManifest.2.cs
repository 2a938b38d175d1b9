using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirage.Core.Patching;

/// <summary>
/// One file of a patch manifest, with explicit lowercase JSON property names.
/// </summary>
public sealed class PatchFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}

public sealed class PatchManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("game_executable")] public string GameExecutable { get; set; } = "Game.exe";
    [JsonPropertyName("files")] public List<PatchFile> Files { get; set; } = new();

    /// <summary>When this manifest was generated.</summary>
    [JsonPropertyName("created_utc")]
    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>
    /// Explicit JsonPropertyName attributes override the camelCase policy for every property.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// These bytes are what gets signed, so any change to the options or the properties breaks
    /// existing signatures.
    /// </summary>
    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions);

    public static PatchManifest FromBytes(ReadOnlySpan<byte> bytes) =>
        JsonSerializer.Deserialize<PatchManifest>(bytes, JsonOptions)
        ?? throw new InvalidDataException("Manifest is empty.");
}
