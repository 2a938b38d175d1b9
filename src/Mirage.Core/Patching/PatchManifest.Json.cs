using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirage.Core.Patching;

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
