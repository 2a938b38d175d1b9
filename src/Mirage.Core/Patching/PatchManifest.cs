using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirage.Core.Patching;

// the signed list of a release's files - see PatchPlanner for the side that compares it
// against what is on disk
public sealed partial class PatchManifest
{
    // required - DateTimeOffset has no "unset" the way a string does, so it is
    // always given explicitly
    public required DateTimeOffset CreatedUtc { get; set; }
    /// <summary>
    /// an empty string is not null, so version is always written to the JSON.
    /// </summary>
    public string Version { get; set; } = "";
    /// <summary>
    /// a manifest without gameExecutable reads back as Game.exe.
    /// </summary>
    public string GameExecutable { get; set; } = "Game.exe";

    // the optional fields below stay null when unset, and are then left out of the JSON
    // (see DefaultIgnoreCondition below)
    public string? Kind { get; set; }

    public string? Engine { get; set; }

    public string? BuildId { get; set; }

    public string? MinLauncher { get; set; }

    /// <summary>every file of the release, with its size and hash</summary>
    public List<PatchFile> Files { get; set; } = new();

    /// <summary>the JSON (UTF-8) that gets signed and published</summary>
    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions);

    /// <summary>
    /// a JSON null gives InvalidDataException; malformed JSON, or JSON without createdUtc, throws
    /// JsonException.
    /// </summary>
    public static PatchManifest FromBytes(ReadOnlySpan<byte> bytes)
        => JsonSerializer.Deserialize<PatchManifest>(bytes, JsonOptions)
            ?? throw new InvalidDataException("Manifest is empty.");
}

/// <summary>
/// One file of a patch manifest, with lowercase JSON property names (<see cref="PatchManifest.JsonOptions"/>):
/// its path under the game folder, its size and its SHA-256.
/// </summary>
public sealed class PatchFile
{
    /// <summary>
    /// taken relative to the game folder through SafePath.Combine, and matched without regard to
    /// case in PatchPlanner.
    /// </summary>
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// compared with the length on disk, and added up for BytesToDownload.
    /// </summary>
    public long Size { get; set; }

    public string? Url { get; set; }

    public string? Group { get; set; }

    public long? UnpackedSize { get; set; }

    public int? Entries { get; set; }
}
