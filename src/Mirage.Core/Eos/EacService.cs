using System.Buffers.Binary;
using System.Text;

namespace Mirage.Core.Eos;

/// <summary>
/// The control protocol between the channel daemon and the service that
/// decides what happened to a client.
///
/// Framing and endianness match the gateway's two legs byte for byte — a
/// big-endian uint16 length, one type byte, then the body.
/// </summary>
public static partial class EacService
{
    public const byte Version = 1;

    // Daemon -> service.
    public const byte Register = 0x01;
    public const byte ClientMessage = 0x02;
    public const byte Unregister = 0x03;

    // Service -> daemon unless noted.
    public const byte Hello = 0x01;
    public const byte MessageToClient = 0x02;
    public const byte ActionRequired = 0x03;
    /// <summary>Service -> daemon: authentication status change for a client. body: u32 id, u8 status.</summary>
    public const byte AuthStatus = 0x04;
    /// <summary>AuthStatus values: 0 invalid, 1 authenticated by the local SDK, 2 authenticated remotely.</summary>
    public const int AuthInvalid = 0, AuthLocal = 1, AuthRemote = 2;

    /// <summary>Hello flag: the service has initialised its own platform.</summary>
    public const byte FlagSdkReady = 0x01;

    public static byte[] BuildAuthStatus(uint id, int status)
    {
        var body = new byte[5];
        BinaryPrimitives.WriteUInt32BigEndian(body, id);
        // Out-of-range values are clamped rather than wrapped: -1 becomes 0 (AuthInvalid) and 300
        // becomes 255.
        body[4] = (byte)Math.Clamp(status, 0, 255);
        return EacFrame.Build(AuthStatus, body);
    }
    public static bool TryParseAuthStatus(ReadOnlySpan<byte> payload, out uint id, out int status)
    {
        id = 0; status = 0;
        // Trailing bytes are rejected.
        if (payload.Length != 5) return false;
        id = BinaryPrimitives.ReadUInt32BigEndian(payload);
        status = payload[4];
        return true;
    }

    public static byte[] BuildRegister(uint id, string productUserId, string ip)
    {
        byte[] puid = Encoding.ASCII.GetBytes(productUserId ?? "");
        byte[] addr = Encoding.ASCII.GetBytes(ip ?? "");
        // Each length goes in one byte. The largest body is 4+1+64+1+64 = 134 bytes.
        if (puid.Length > 64 || addr.Length > 64)
            throw new ArgumentException("Product user id or address too long.");
        // The layout is u32 id, u8 id length, id, u8 address length, address. With both strings
        // empty the body is 6 bytes.
        var b = new byte[5 + puid.Length + 1 + addr.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, id);
        b[4] = (byte)puid.Length;
        puid.CopyTo(b, 5);
        b[5 + puid.Length] = (byte)addr.Length;
        addr.CopyTo(b, 6 + puid.Length);
        return EacFrame.Build(Register, b);
    }

    public static bool TryParseRegister(ReadOnlySpan<byte> payload, out uint id, out string productUserId, out string ip)
    {
        id = 0; productUserId = ip = "";
        // Six bytes is an id followed by two zero lengths.
        if (payload.Length < 6) return false;
        id = BinaryPrimitives.ReadUInt32BigEndian(payload);
        int puidLen = payload[4];
        // This makes sure the address length byte exists before it is read.
        if (payload.Length < 5 + puidLen + 1) return false;
        int addrLen = payload[5 + puidLen];
        // An exact total rejects both short bodies and trailing bytes.
        if (payload.Length != 6 + puidLen + addrLen) return false;
        productUserId = Encoding.ASCII.GetString(payload.Slice(5, puidLen));
        ip = Encoding.ASCII.GetString(payload.Slice(6 + puidLen, addrLen));
        // The outputs are filled even when this returns false. The address is not validated.
        return EacChannel.IsValidProductUserId(productUserId);
    }

    /// <summary>Client messages and anything else keyed by the service's own id.</summary>
    public static byte[] BuildWithId(byte type, uint id, ReadOnlySpan<byte> data)
    {
        // The data is not capped here. Build throws once it exceeds 2044 bytes.
        var b = new byte[4 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, id);
        data.CopyTo(b.AsSpan(4));
        return EacFrame.Build(type, b);
    }

    public static bool TryParseWithId(ReadOnlySpan<byte> payload, out uint id, out ReadOnlySpan<byte> data)
    {
        id = 0; data = default;
        if (payload.Length < 4) return false;
        id = BinaryPrimitives.ReadUInt32BigEndian(payload);
        data = payload[4..];
        return true;
    }
}
