using System.Collections.Generic;
using System.Text.Json;

namespace Mirage.Core.Eos;

/// <summary>
/// The userInfo endpoint's answer: the bearer token is checked with
/// `EosAccessToken.Verify` and its identity returned as {sub,nickname}.
/// Pure: key handling and socket work stay with the caller.
/// </summary>
public static class EosUserInfo
{
    const string Challenge = "Bearer error=\"invalid_token\"";

    /// 503 when no public keys are configured; 401 with a WWW-Authenticate
    /// challenge when the bearer token is missing or fails verification;
    /// otherwise 200 with the {sub,nickname} JSON.
    public static Result Respond(string? authorizationHeader, IReadOnlyList<string> publicKeyPems, DateTimeOffset? now = null)
    {
        // With no keys no token can ever verify, so this is reported as unavailable (503) rather
        // than as a bad token (401).
        if (publicKeyPems.Count == 0) return new Result(503, null, null);
        string? bearer = BearerToken(authorizationHeader);
        var p = bearer is null ? null : EosAccessToken.Verify(bearer, publicKeyPems, now);
        // A missing header and a failed verification give the same 401, so the reply does not say
        // which check failed.
        if (p is null) return new Result(401, null, Challenge);
        string json = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["sub"] = p.Subject, ["nickname"] = p.Nickname,
        });
        return new Result(200, json, null);
    }

    /// The scheme is case-insensitive; the token is everything after it,
    /// trimmed. Null when absent/empty.
    public static string? BearerToken(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;
        const string scheme = "Bearer ";
        if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return null;
        // Whitespace after the scheme is trimmed, so "Bearer    x" yields "x".
        string t = header[scheme.Length..].Trim();
        return t.Length == 0 ? null : t;
    }

    public sealed record Result(int Status, string? Json, string? WwwAuthenticate);
}
