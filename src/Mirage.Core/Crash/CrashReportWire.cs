using System.Linq;

namespace Mirage.Core.Crash;

/// <summary>
/// The "F" op wire — "K <token|->\n" + CrashReport JSON — and its
/// response "ID <CR-xxxxxxxx>\n". Transport-free.
/// </summary>
public static class CrashReportWire
{
    /// "K " + the session token when signed in, "-" otherwise.
    public static string BuildRequest(string? sessionToken, CrashReport report)
    {
        if (!string.IsNullOrEmpty(sessionToken) && sessionToken.Any(char.IsWhiteSpace))
            throw new ArgumentException("The session token must have no whitespace.", nameof(sessionToken));
        // The report is normalized before sending, so the body matches what the server-side parse
        // would produce.
        string body = report.Normalized().ToJson(false);
        return "K " + (string.IsNullOrEmpty(sessionToken) ? "-" : sessionToken) + "\n" + body;
    }

    /// The request parse: null on anything malformed — no token line,
    /// oversize or whitespace-bearing token, unparseable JSON, missing exit
    /// code, oversize body. A "-" token yields a null session token; the
    /// report comes back normalized.
    public static (string? SessionToken, CrashReport Report)? ParseRequest(string? body)
    {
        // This is the same limit as CrashReport.MaxBodyBytes, counted in characters rather than
        // bytes.
        if (string.IsNullOrEmpty(body) || body.Length > CrashReport.MaxBodyBytes) return null;
        int nl = body.IndexOf('\n');
        // nl < 3 rejects a line that is only "K " with nothing after it.
        if (nl < 3 || !body.StartsWith("K ", StringComparison.Ordinal)) return null;
        string token = body[2..nl].Trim();
        if (token.Length == 0 || token.Length > 1100) return null;
        if (token.Any(char.IsWhiteSpace)) return null;
        CrashReport? report = CrashReport.FromJson(body[(nl + 1)..]);
        // ExitCode is required; the other fields may be empty after normalization.
        if (report is null || report.ExitCode.Length == 0) return null;
        return (token == "-" ? null : token, report);
    }

    /// The ID is "CR-" + 8 Crockford-base32 characters (11 characters);
    /// the 32-character budget covers that with headroom, so the parser
    /// rejects anything larger.
    public static string BuildResponse(string id) => "ID " + id + "\n";

    public static string? ParseResponse(string? body)
    {
        if (string.IsNullOrEmpty(body) || body.Length > 32) return null;
        string t = body.Trim();
        if (!t.StartsWith("ID ", StringComparison.Ordinal) || !CrashId.IsValid(t[3..])) return null;
        return t[3..];
    }
}
