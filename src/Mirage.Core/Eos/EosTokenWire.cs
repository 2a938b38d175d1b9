using System;
using System.Linq;

namespace Mirage.Core.Eos;

/// <summary>
/// The pure wire strings of the mt1 token exchange (no I/O, no crypto).
/// Request: a key-value body whose "K" is the session token and "I" the
/// install id. Response: "T " followed by an mt1 token.
/// </summary>
public static class EosTokenWire
{
    /// "K <session token>\nI <install id>\n".
    public static string BuildRequest(string sessionToken, string installId)
    {
        // A session token containing whitespace would break the space- and newline-delimited line
        // format.
        if (string.IsNullOrEmpty(sessionToken) || sessionToken.Any(char.IsWhiteSpace))
            throw new ArgumentException("The session token must be a non-empty token with no whitespace.",
                                        nameof(sessionToken));
        if (!EosAccessToken.IsValidInstallId(installId))
            throw new ArgumentException("Not a valid install id.", nameof(installId));
        return $"K {sessionToken}\nI {installId}\n";
    }

    /// The token from a valid response body (trailing CR/LF tolerated) or null.
    public static string? ParseResponse(string? body)
    {
        // The 8 extra characters allow for the "T " prefix and trailing CR/LF around a
        // maximum-length token.
        if (string.IsNullOrEmpty(body) || body.Length > EosAccessToken.MaxTokenLength + 8) return null;
        string trimmed = body.TrimEnd('\r', '\n');
        if (!trimmed.StartsWith("T ", StringComparison.Ordinal)) return null;
        string token = trimmed[2..];
        if (token.Length == 0 || token.Length > EosAccessToken.MaxTokenLength) return null;
        if (!token.StartsWith(EosAccessToken.Prefix + ".", StringComparison.Ordinal)) return null;
        // Only visible ASCII from '!' to '~' is allowed, so a token with embedded spaces or
        // control characters is rejected.
        foreach (char c in token) if (c is < '!' or > '~') return null;
        return token;
    }
}
