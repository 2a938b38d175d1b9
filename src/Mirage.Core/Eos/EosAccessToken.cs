using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mirage.Core.Eos;

/// <summary>
/// Mirage's signed login token.
///
/// Raw form: "mt1." + base64url(body) + "." + base64url(ECDSA SHA-256 signature,
/// DER sequence, over "mirage-eos-access-v1\n" + body).
///
/// Body claims: v = version (1), sub = subject, nick = nickname,
/// iat = issued epoch seconds, exp = expiry epoch seconds.
/// </summary>
public static class EosAccessToken
{
    public const string Prefix = "mt1";
    public const int MaxNicknameLength = 32;
    public const int MaxTokenLength = 1024;
    static readonly byte[] Context = "mirage-eos-access-v1\n"u8.ToArray();
    /// <summary>
    /// Install ids are 16 to 64 characters of ASCII letters, digits and '-'; null or anything else
    /// is rejected.
    /// </summary>
    public static bool IsValidInstallId(string installId)
    {
        if (installId is null || installId.Length is < 16 or > 64) return false;
        foreach (char c in installId)
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-')) return false;
        return true;
    }

    /// <summary>
    /// The SHA-256 hex is cut to 32 characters (MaxNicknameLength is used as the length) and
    /// lower-cased, so the result always passes IsValidSubject.
    /// </summary>
    public static string DeriveSubject(string installId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("mirage-eos-subject-v1|" + installId)))[..MaxNicknameLength].ToLowerInvariant();
    /// <summary>
    /// Takes the first 6 characters, so the subject must have at least 6.
    /// </summary>
    public static string DefaultNickname(string subject) => "Mirage-" + subject[..6];

    public static string Issue(Payload p, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (!IsValidSubject(p.Subject))
            throw new ArgumentException("Subject must be 32 lower-case hex characters.", nameof(p));
        if (!IsValidNickname(p.Nickname))
            throw new ArgumentException("Nickname must be 1-32 printable ASCII characters.", nameof(p));
        // The signature covers the domain-separation context plus the exact body bytes, so Verify
        // must rebuild the same concatenation from the received body.
        byte[] body = EncodePayload(p);
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        byte[] sig = key.SignData(Concat(Context, body), HashAlgorithmName.SHA256,
                                  DSASignatureFormat.Rfc3279DerSequence);
        return Prefix + "." + Base64Url(body) + "." + Base64Url(sig);
    }

    /// Null on any failure. `now` is injectable for tests; null = UtcNow.
    public static Payload? Verify(string? token, IEnumerable<string> publicKeyPems, DateTimeOffset? now = null)
    {
        // The length cap bounds the work spent on base64 decoding and key checks for oversized
        // input.
        if (string.IsNullOrEmpty(token) || token.Length > MaxTokenLength) return null;
        string[] parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != Prefix) return null;
        byte[] body, sig;
        // Malformed base64url makes FromBase64Url throw FormatException, which is turned into a
        // null result.
        try { body = FromBase64Url(parts[1]); sig = FromBase64Url(parts[2]); }
        catch (FormatException) { return null; }
        byte[] signed = Concat(Context, body);
        bool ok = false;
        // Each configured key is tried in turn; the first one that verifies is accepted, and one
        // that fails to import or verify is skipped.
        foreach (string pem in publicKeyPems)
        {
            try
            {
                using ECDsa key = ECDsa.Create();
                key.ImportFromPem(pem);
                if (key.VerifyData(signed, sig, HashAlgorithmName.SHA256,
                                   DSASignatureFormat.Rfc3279DerSequence))
                { ok = true; break; }
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            { }
        }
        if (!ok) return null;
        // Claims are parsed only after the signature passes, so unsigned JSON is never parsed.
        Payload? p = DecodePayload(body);
        if (p is null) return null;
        DateTimeOffset t = now ?? DateTimeOffset.UtcNow;
        // Tokens issued up to 30 seconds in the future are still accepted, which allows for clock
        // skew between issuer and verifier.
        if (t < p.Issued.AddSeconds(-30)) return null;
        // A token stays valid through the exact second of its expiry and fails one tick after it.
        if (t > p.Expires) return null;
        return p;
    }

    public sealed record Payload(
        string Subject,
        string Nickname,
        DateTimeOffset Issued,
        DateTimeOffset Expires
    );

    static bool IsValidSubject(string? s)
    {
        // The subject length is fixed at 32 by reusing the nickname constant.
        if (s is null || s.Length != MaxNicknameLength) return false;
        foreach (char c in s)
            if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        return true;
    }

    static bool IsValidNickname(string? s)
    {
        if (string.IsNullOrEmpty(s) || s.Length > MaxNicknameLength) return false;
        // Only printable ASCII from 0x20 to 0x7E is allowed, so space counts but tab and non-ASCII
        // do not.
        foreach (char c in s) if (c is < (char)0x20 or > (char)0x7E) return false;
        return true;
    }

    // Fixed claim set; unknown claims are tolerated on decode.
    static byte[] EncodePayload(Payload p)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("v", 1);
            w.WriteString("sub", p.Subject);
            w.WriteString("nick", p.Nickname);
            w.WriteNumber("iat", p.Issued.ToUnixTimeSeconds());
            w.WriteNumber("exp", p.Expires.ToUnixTimeSeconds());
            w.WriteEndObject();
        }
        // The writer is disposed before this point, which flushes it, so the stream holds the
        // complete JSON.
        return ms.ToArray();
    }

    static Payload? DecodePayload(byte[] body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Only version 1 is accepted, so raising the version rejects every older token.
            if (!root.TryGetProperty("v", out JsonElement vEl) || !vEl.TryGetInt32(out int v) || v != 1) return null;
            if (!root.TryGetProperty("sub", out JsonElement sub) || sub.ValueKind != JsonValueKind.String) return null;
            if (!root.TryGetProperty("nick", out JsonElement nick) || nick.ValueKind != JsonValueKind.String) return null;
            if (!root.TryGetProperty("iat", out JsonElement iat) || !iat.TryGetInt64(out long iatV)) return null;
            if (!root.TryGetProperty("exp", out JsonElement exp) || !exp.TryGetInt64(out long expV)) return null;
            string? s = sub.GetString(), n = nick.GetString();
            if (!IsValidSubject(s) || !IsValidNickname(n)) return null;
            // Out-of-range epoch seconds throw ArgumentOutOfRangeException, which the catch turns
            // into null.
            return new Payload(s!, n!, DateTimeOffset.FromUnixTimeSeconds(iatV),
                                        DateTimeOffset.FromUnixTimeSeconds(expV));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentOutOfRangeException) { return null; }
    }

    static byte[] Concat(byte[] a, byte[] b)
    {
        byte[] r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }

    static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=')
        .Replace('+', '-').Replace('/', '_');

    static byte[] FromBase64Url(string s)
    {
        string b = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of 4; for example 22 characters need (4 - 2) % 4 = 2
        // '=' and 24 need none.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        return Convert.FromBase64String(b);
    }
}
