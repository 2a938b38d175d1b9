using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mirage.Core.Shn;

/// <summary>
/// Reads numbers from cell values, both the ones <see cref="ShnReader"/> creates (long, float)
/// and the ones <see cref="JsonNode.Parse(string, JsonNodeOptions?, JsonDocumentOptions)"/> gives.
/// </summary>
public static class ShnJsonNumbers
{
    public static bool IsBool(JsonNode? value) =>
        value is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False;

    /// <summary>An integral number; 1.5 and non-numbers are refused.</summary>
    public static bool TryGetInteger(JsonNode? value, out long result)
    {
        result = 0;
        // Strings such as "5" and booleans are refused.
        if (value is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return false;
        // long comes first, for values ShnReader created; int covers nodes built from an int.
        if (v.TryGetValue(out long l)) { result = l; return true; }
        if (v.TryGetValue(out int i)) { result = i; return true; }
        // Parsed nodes hold a JsonElement. TryGetInt64 refuses 1.5 and any number outside long's
        // range.
        if (v.TryGetValue(out JsonElement e)) return e.TryGetInt64(out result);
        // For double-backed values, 3.0 passes. The upper bound is 2^63, which a long can't hold,
        // hence the strict <.
        if (TryGetDouble(v, out var d) && double.IsFinite(d) && Math.Floor(d) == d && d >= long.MinValue && d < 9.2233720368547758E18)
        {
            result = (long)d;
            return true;
        }
        return false;
    }

    public static bool TryGetDouble(JsonNode? value, out double result)
    {
        result = 0;
        if (value is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return false;
        if (v.TryGetValue(out double d)) { result = d; return true; }
        // Widening keeps the float's binary value: 0.1f becomes 0.10000000149011612.
        if (v.TryGetValue(out float f)) { result = f; return true; }
        if (v.TryGetValue(out long l)) { result = l; return true; }
        if (v.TryGetValue(out int i)) { result = i; return true; }
        if (v.TryGetValue(out JsonElement e)) return e.TryGetDouble(out result);
        return false;
    }
}
