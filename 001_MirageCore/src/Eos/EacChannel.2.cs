using System;
using System.Buffers.Binary;
using System.Text;
using Mirage.Core.Net;

namespace Mirage.Core.Eos;

/// Messages between the game client and the monitor, carried in EacFrame
/// frames.
///
/// Everything parsed here is untrusted. Lengths are bounded and rejected
/// rather than truncated, and the product user id is validated as 32
/// lowercase hex digits.
public static class EacChannel
{
    public const int MagicLength = 4;
    public const byte Version = 1;

    public const byte ClientHello = 1;   // the EOS token and account id
    public const byte Message = 2;
    public const byte Ping = 3;
    public const byte Status = 4;
    public const byte TokenUpdate = 5;   // a fresh EOS token

    public const byte ServerHello = 1;
    public const byte ServerMessage = 2;
    public const byte Action = 3;
    public const byte Pong = 4;

    public const int MaxTokenLength = 1024;
    public const int MaxTextLength = 200;
    public const int MaxMessageLength = 1024;

    public enum Mode : byte { Observe = 0, Enforce = 1 }

    /// The bytes that mark this connection as ours.
    public static ReadOnlySpan<byte> Magic => "MRG7"u8;

    /// <summary>
    /// An empty account id is written as "P \n", which the parser accepts.
    /// </summary>
    public static byte[] BuildClientHello(string token, string productUserId) =>
        EacFrame.Build(ClientHello, Encoding.ASCII.GetBytes($"K {token}\nP {productUserId ?? ""}\n"));

    /// The EOS user id a backend may be asked about: a lowercase
    /// 32-hex-digit account id. Empty is accepted.
    public static bool IsValidProductUserId(string? id)
    {
        if (string.IsNullOrEmpty(id)) return true;
        if (id.Length != 32) return false;
        foreach (var c in id)
        {
            // Because 'and' binds tighter than 'or', this rejects anything below '0', between '9'
            // and 'a', or above 'f'. Uppercase hex fails.
            if (c is < '0' or > '9' and < 'a' or > 'f') return false;
        }
        return true;
    }

    public static bool TryParseClientHello(ReadOnlySpan<byte> payload, out string token, out string productUserId)
    {
        token = ""; productUserId = "";
        // This leaves room for the prefixes, newlines and a 32-digit id: 2+1024+1+2+32+1 = 1062
        // bytes.
        const int MaxHello = MaxTokenLength + 64;
        if (payload.Length == 0 || payload.Length > MaxHello) return false;
        foreach (var b in payload)
        {
            // Only printable ASCII and '\n' pass, so CR, tab and bytes of 127 and above are
            // refused, and the ASCII decode below cannot change any byte.
            if (b is < 32 and not (byte)'\n' or > 126) return false;
        }
        var parts = Encoding.ASCII.GetString(payload).Split('\n');
        // "K t\nP p\n" splits into three parts, the last one empty. This requires exactly two
        // lines, each ending in a newline.
        if (parts.Length != 3 || parts[2].Length != 0) return false;
        if (!parts[0].StartsWith("K ", StringComparison.Ordinal) || !parts[1].StartsWith("P ", StringComparison.Ordinal)) return false;
        var t = parts[0][2..];
        var puid = parts[1][2..];
        if (t.Length == 0 || t.Length > MaxTokenLength) return false;
        if (!IsValidProductUserId(puid)) return false;
        token = t;
        productUserId = puid;
        return true;
    }

    /// TokenUpdate carries a fresh token.
    public static byte[] BuildTokenUpdate(string token) =>
        EacFrame.Build(TokenUpdate, Encoding.ASCII.GetBytes("K " + token + "\n"));

    public static bool TryParseTokenUpdate(ReadOnlySpan<byte> payload, out string token)
    {
        token = "";
        // The shortest valid form is "K x\n", 4 bytes. The upper bound is above 1024+3, and the
        // exact token limit is checked below.
        if (payload.Length < 4 || payload.Length > MaxTokenLength + 8) return false;
        foreach (var b in payload)
        {
            if (b is < 32 and not (byte)'\n' or > 126) return false;
        }
        var text = Encoding.ASCII.GetString(payload);
        if (!text.StartsWith("K ", StringComparison.Ordinal) || !text.EndsWith('\n')) return false;
        var t = text[2..^1];
        // The payload check allows newlines, so an embedded one is refused here.
        if (t.Length == 0 || t.Length > MaxTokenLength || t.Contains('\n')) return false;
        token = t;
        return true;
    }

    /// <summary>
    /// The payload is [version][mode][1 if the backend is ready, else 0].
    /// </summary>
    public static byte[] BuildServerHello(Mode mode, bool backendReady) =>
        EacFrame.Build(ServerHello, new[] { Version, (byte)mode, (byte)(backendReady ? 1 : 0) });

    /// An action frame. The text is clipped to MaxTextLength.
    public static byte[] BuildAction(uint action, uint reason, string text)
    {
        // Clip counts UTF-16 chars, so 200 chars encode to at most 600 bytes. The parser's 8+800 =
        // 808 bound covers that.
        var b = Encoding.UTF8.GetBytes(Clip(text, MaxTextLength));
        var payload = new byte[8 + b.Length];
        BinaryPrimitives.WriteUInt32BigEndian(payload, action);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4), reason);
        b.CopyTo(payload, 8);
        return EacFrame.Build(Action, payload);
    }

    public static bool TryParseAction(ReadOnlySpan<byte> payload, out uint action, out uint reason, out string text)
    {
        action = reason = 0; text = "";
        if (payload.Length < 8 || payload.Length > 8 + MaxTextLength * 4) return false;
        action = BinaryPrimitives.ReadUInt32BigEndian(payload);
        reason = BinaryPrimitives.ReadUInt32BigEndian(payload[4..]);
        text = Encoding.UTF8.GetString(payload[8..]);
        return true;
    }

    public static string CleanText(string? text, int max = MaxTextLength)
    {
        var t = Clip(text, max);
        var sb = new StringBuilder(t.Length);
        // Spaces count as whitespace too, so "a b" becomes "a_b". The clip runs first, so the
        // result has at most max chars.
        foreach (var c in t) sb.Append(char.IsControl(c) || char.IsWhiteSpace(c) ? '_' : c);
        return sb.ToString();
    }

    private static string Clip(string? text, int max) =>
        string.IsNullOrEmpty(text) ? "" : text.Length <= max ? text : text[..max];
}
