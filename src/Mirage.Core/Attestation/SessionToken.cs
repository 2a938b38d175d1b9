using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Mirage.Core.Attestation;

/// <summary>
/// Short-lived session token minted only after the client proves it is demonstrably
/// the attested build. The node verifies it before opening the game connection.
///
/// Small and self-contained: base64url(payload) + "." + HMAC-SHA256. No third-party
/// JWT dependency, and the binary layout is one a Zig node can verify in a few lines.
///
/// Payload layout (big-endian):
///   byte  version (1)
///   int64 issued-unix-seconds
///   int64 expires-unix-seconds
///   byte  address-length, address bytes (UTF-8)
///   byte  build-id-length, build-id bytes (UTF-8)
///   byte  nonce-length, nonce bytes (UTF-8)
/// </summary>
public static class SessionToken
{
    const byte Version = 1;

    public sealed record Payload(DateTimeOffset Issued, DateTimeOffset Expires,
                                 string Address, string BuildId, string Nonce);

    /// <summary>
    /// Secrets under 16 bytes are refused here, and Verify rejects them the same way.
    /// </summary>
    public static string Issue(Payload p, byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (secret is null || secret.Length < 16)
            throw new ArgumentException("The attestation secret must be at least 16 bytes.", nameof(secret));

        var bytes   = Encode(p);
        var mac     = HMACSHA256.HashData(secret, bytes);
        return Base64Url(bytes) + "." + Base64Url(mac);
    }

    /// <summary>Returns the payload if the token is genuine and unexpired, otherwise null.</summary>
    public static Payload? Verify(string? token, byte[] secret, string? expectedAddress = null,
                                  DateTimeOffset? now = null)
    {
        if (string.IsNullOrEmpty(token) || secret is null || secret.Length < 16) return null;

        int sep = token.IndexOf('.');
        if (sep <= 0 || sep == token.Length - 1) return null;

        byte[] bytes, mac;
        try { bytes = FromBase64Url(token[..sep]); mac = FromBase64Url(token[(sep + 1)..]); }
        catch { return null; }

        // The MAC is checked before Decode, so unauthenticated bytes are never parsed.
        // FixedTimeEquals also returns false when the lengths differ.
        var expect = HMACSHA256.HashData(secret, bytes);
        if (!CryptographicOperations.FixedTimeEquals(mac, expect)) return null;

        if (Decode(bytes) is not { } p) return null;

        var at = now ?? DateTimeOffset.UtcNow;
        if (at < p.Issued.AddSeconds(-30)) return null;          // tolerate small clock skew
        if (at > p.Expires) return null;
        // Addresses match ignoring case. A null expectedAddress skips this check.
        if (expectedAddress is not null &&
            !string.Equals(p.Address, expectedAddress, StringComparison.OrdinalIgnoreCase))
            return null;

        return p;
    }

    static byte[] Encode(Payload p)
    {
        var addr = Encoding.UTF8.GetBytes(p.Address   ?? "");
        var bid  = Encoding.UTF8.GetBytes(p.BuildId   ?? "");
        var nonce = Encoding.UTF8.GetBytes(p.Nonce     ?? "");
        // Each length is stored in one byte, so a field over 255 UTF-8 bytes cannot be encoded.
        // Null fields encode as empty.
        if (addr.Length > 255 || bid.Length > 255 || nonce.Length > 255)
            throw new ArgumentException("A token field is too long.");

        var buf = new byte[1 + 8 + 8 + 1 + addr.Length + 1 + bid.Length + 1 + nonce.Length];
        int i = 0;
        buf[i++] = Version;
        // Whole seconds only, so sub-second precision is lost.
        BinaryPrimitives.WriteInt64BigEndian(buf.AsSpan(i), p.Issued.ToUnixTimeSeconds()); i += 8;
        BinaryPrimitives.WriteInt64BigEndian(buf.AsSpan(i), p.Expires.ToUnixTimeSeconds()); i += 8;
        buf[i++] = (byte)addr.Length; addr.CopyTo(buf, i); i += addr.Length;
        buf[i++] = (byte)bid.Length;  bid.CopyTo(buf, i);  i += bid.Length;
        buf[i++] = (byte)nonce.Length; nonce.CopyTo(buf, i);
        return buf;
    }

    static Payload? Decode(byte[] b)
    {
        try
        {
            int i = 0;
            // A length running past the end throws, and the catch turns that into null.
            string Next() { int len = b[i++]; string s = Encoding.UTF8.GetString(b, i, len); i += len; return s; }

            // 19 bytes is the floor: the version, two int64 times and three zero lengths.
            if (b.Length < 1 + 16 + 2 || b[i++] != Version) return null;
            var issued  = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(i))); i += 8;
            var expires = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(i))); i += 8;
            var addr = Next(); var bid = Next(); var nonce = Next();
            // Bytes left after the nonce reject the token.
            return i == b.Length ? new Payload(issued, expires, addr, bid, nonce) : null;
        }
        catch { return null; }
    }

    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromBase64Url(string s)
    {
        string t = s.Replace('-', '+').Replace('_', '/');
        // Restores padding. A 22-character string gets two '=' and becomes 24 characters.
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }
}
