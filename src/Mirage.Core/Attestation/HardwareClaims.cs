namespace Mirage.Core.Attestation;

/// <summary>The PC ids a client claims (hardware and machine id).</summary>
public static class HardwareClaims
{
    /// <summary>The id as exactly 32 lowercase hex characters, or "" when the text is not that.</summary>
    public static string Clean(string? text)
    {
        var t = (text ?? "").Trim();
        return t.Length == 32 && t.All(char.IsAsciiHexDigit) ? t.ToLowerInvariant() : "";
    }
}
