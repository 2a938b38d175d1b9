using System.Buffers.Binary;
using System.Text;

namespace Mirage.Core.Eos;

/// <summary>
/// The frames the channel daemon speaks with the game. Kept as bytes-in/bytes-out
/// so the daemon, the mock daemon and the tests all drive the same code.
/// Strings travel as ASCII or UTF-8.
/// </summary>
public static partial class EacChannel
{
    public static ReadOnlySpan<byte> Magic => "MRG7"u8;
    public const int MagicLength = 4;
    public const byte Version = 1;

    // Game -> daemon.
    public const byte ClientHello = 0x01;
    public const byte Message = 0x02;
    public const byte Ping = 0x03;
    public const byte Status = 0x04;
    // Token refresh for an already-started client.
    public const byte TokenUpdate = 0x05;

    // Daemon -> game.
    public const byte ServerHello = 0x01;
    /// <summary>
    /// These codes reuse 0x01 to 0x05 from the other direction, so a type byte only has meaning
    /// together with who sent it.
    /// </summary>
    public const byte ServerMessage = 0x02;
    public const byte Action = 0x03;
    public const byte Pong = 0x04;
    public const byte Voice = 0x05;

    // EOS identity tokens are JWT-scale; a P is 32 hex chars.
    public const int MaxTokenLength = 1024;
    public const int MaxTextLength = 200;
    public const int MaxMessageLength = 1024;

    public enum Mode : byte { Observe = 0, Enforce = 1 }

    /// <summary>Daemon's greeting: the game's identity token and product user id.</summary>
    public static byte[] BuildClientHello(string token, string productUserId)
        => EacFrame.Build(ClientHello, Encoding.ASCII.GetBytes($"K {token}\nP {productUserId ?? ""}\n"));

    /// <summary>
    /// Parses "K &lt;token&gt;\nP &lt;puid&gt;\n".
    /// </summary>
    public static bool TryParseClientHello(ReadOnlySpan<byte> payload, out string token, out string productUserId)
    {
        token = productUserId = "";
        // The extra 64 covers "K ", "P ", a 32-char id and two newlines, which come to 38 bytes.
        if (payload.Length == 0 || payload.Length > MaxTokenLength + 64)
            return false;
        // Strict-ASCII gate at parse time: Encoding.ASCII.GetString silently
        // maps non-ASCII to '?' and the lines below are char-counted against the
        // byte cap.
        foreach (var b in payload)
            if (b < 0x20 && b != (byte)'\n' || b > 0x7E)
                return false;
        // Splitting with a trailing newline yields three pieces, the last one empty. A missing
        // final newline or an extra line fails the check below.
        string[] lines = Encoding.ASCII.GetString(payload).Split('\n');
        if (lines.Length != 3 || lines[2].Length != 0)
            return false;
        if (!lines[0].StartsWith("K ", StringComparison.Ordinal) || !lines[1].StartsWith("P ", StringComparison.Ordinal))
            return false;
        string t = lines[0][2..];
        string p = lines[1][2..];
        if (t.Length == 0 || t.Length > MaxTokenLength)
            return false;
        // An empty product user id is accepted.
        if (!IsValidProductUserId(p))
            return false;
        token = t;
        productUserId = p;
        return true;
    }

    /// <summary>The K half of the handshake, for a later refresh. Same field, no P — the identity does not change mid-game.</summary>
    public static byte[] BuildTokenUpdate(string token)
        => EacFrame.Build(TokenUpdate, Encoding.ASCII.GetBytes("K " + token + "\n"));

    /// <summary>
    /// Strictly "K &lt;token&gt;\n" and nothing else, with the same token length
    /// limit the handshake accepts.
    /// </summary>
    public static bool TryParseTokenUpdate(ReadOnlySpan<byte> payload, out string token)
    {
        token = "";
        // Exactly one \n, always last: a second newline or an empty body must reject.
        if (payload.Length < "K x\n".Length || payload.Length > MaxTokenLength + 8)
            return false;
        foreach (var b in payload)
            if (b < 0x20 && b != (byte)'\n' || b > 0x7E)
                return false;
        string s = Encoding.ASCII.GetString(payload);
        if (!s.StartsWith("K ", StringComparison.Ordinal) || !s.EndsWith('\n'))
            return false;
        // This strips "K " and the final newline. The Contains check then rejects any second
        // newline.
        string body = s[2..^1];
        if (body.Length == 0 || body.Length > MaxTokenLength || body.Contains('\n'))
            return false;
        token = body;
        return true;
    }

    /// <summary>
    /// Greeting back: which mode the daemon is in and whether the backend is ready.
    /// </summary>
    public static byte[] BuildServerHello(Mode mode, bool backendReady) =>
        EacFrame.Build(ServerHello, [1, (byte)mode, (byte)(backendReady ? 1 : 0)]);

    /// <summary>The daemon's voice into the game: one line, flashed on screen.</summary>
    public static byte[] BuildVoice(string text)
    {
        // GetBytes turns non-ASCII into '?', so this check only catches control bytes and DEL.
        // Build still throws above 2048 bytes.
        byte[] b = Encoding.ASCII.GetBytes(text);
        foreach (byte c in b)
            if (c is < 0x20 or > 0x7E)
                throw new ArgumentException("Voice text must be printable ASCII.", nameof(text));
        return EacFrame.Build(Voice, b);
    }

    /// <summary>Relay what EOS asked us to do about this player, so the game's own client follows it up.</summary>
    public static byte[] BuildAction(uint action, uint reason, string text)
    {
        // Clip counts UTF-16 chars, so 200 chars encode to at most 600 UTF-8 bytes.
        byte[] b = Encoding.UTF8.GetBytes(Clip(text, MaxTextLength));
        byte[] p = new byte[8 + b.Length];
        BinaryPrimitives.WriteUInt32BigEndian(p, action);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), reason);
        b.CopyTo(p, 8);
        return EacFrame.Build(Action, p);
    }

    public static bool TryParseAction(ReadOnlySpan<byte> payload, out uint action, out uint reason, out string text)
    {
        action = reason = 0; text = "";
        // The 808-byte bound admits anything the builder produces. The text is not cleaned here.
        if (payload.Length < 8 || payload.Length > 8 + MaxTextLength * 4)
            return false;
        action = BinaryPrimitives.ReadUInt32BigEndian(payload);
        reason = BinaryPrimitives.ReadUInt32BigEndian(payload[4..]);
        // Invalid UTF-8 decodes to replacement characters rather than failing the parse.
        text = Encoding.UTF8.GetString(payload[8..]);
        return true;
    }

}
