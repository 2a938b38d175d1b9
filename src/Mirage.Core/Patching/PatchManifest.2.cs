using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirage.Core.Patching;

/// <summary>
/// One file of a patch manifest, with explicit lowercase JSON property names.
/// </summary>
public sealed partial class PatchFile
{
}

public sealed partial class PatchManifest
{
    /// <summary>
    /// These options decide the bytes that get signed, so any change to them breaks existing
    /// signatures.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
