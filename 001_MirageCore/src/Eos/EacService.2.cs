using System;
using System.Buffers.Binary;
using System.Text;

namespace Mirage.Core.Eos;

/// Messages between the monitor and the backend, carried in EacFrame frames.
///
///   monitor  -> backend   Register id product_user_id ip
///                         ClientMessage id data
///                         Unregister id
///   backend  -> monitor   Hello version flags info
///                         MessageToClient id data
///                         ActionRequired id action reason text
///                         AuthStatus id status
public static class EacService
{
    public const byte Version = 1;

    // monitor -> backend
    public const byte Register = 1;        // uint32 id, puid, ip
    public const byte ClientMessage = 2;   // uint32 id, data
    public const byte Unregister = 3;      // uint32 id

    // backend -> monitor
    public const byte Hello = 1;           // version, flags, info
    public const byte MessageToClient = 2; // uint32 id, data
    public const byte ActionRequired = 3;  // uint32 id, action, reason, text
    public const byte AuthStatus = 4;      // uint32 id, byte status (0 invalid,1 local,2 remote)

    public const byte FlagSdkReady = 1;
    public const int AuthInvalid = 0, AuthLocal = 1, AuthRemote = 2;

    public static byte[] BuildAuthStatus(uint id, int status)
    {
        var payload = new byte[4 + 1];
        BinaryPrimitives.WriteUInt32BigEndian(payload, id);
        // Out-of-range statuses saturate; for example, -1 is sent as 0, AuthInvalid.
        payload[4] = (byte)Math.Clamp(status, 0, 255);
        return EacFrame.Build(AuthStatus, payload);
    }

    public static bool TryParseAuthStatus(ReadOnlySpan<byte> payload, out uint id, out int status)
    {
        id = 0; status = 0;
        if (payload.Length != 5) return false;
        id = BinaryPrimitives.ReadUInt32BigEndian(payload);
        status = payload[4];
        return true;
    }

    public static byte[] BuildRegister(uint id, string productUserId, string ip)
    {
        var puid = Encoding.ASCII.GetBytes(productUserId ?? "");
        var addr = Encoding.ASCII.GetBytes(ip ?? "");
        // Each field stays at most 64 bytes so it fits its one-byte length. The largest payload is
        // 4+1+64+1+64 = 134 bytes.
        if (puid.Length > 64 || addr.Length > 64) throw new ArgumentException("Product user id or address too long.");
        var payload = new byte[4 + 1 + puid.Length + 1 + addr.Length];
        BinaryPrimitives.WriteUInt32BigEndian(payload, id);
        payload[4] = (byte)puid.Length;
        puid.CopyTo(payload, 5);
        payload[5 + puid.Length] = (byte)addr.Length;
        addr.CopyTo(payload, 6 + puid.Length);
        return EacFrame.Build(Register, payload);
    }

    public static bool TryParseRegister(ReadOnlySpan<byte> payload, out uint id, out string productUserId, out string ip)
    {
        id = 0; productUserId = ip = "";
        // At least 6 bytes are needed: the id and two zero lengths.
        if (payload.Length < 6) return false;
        id = BinaryPrimitives.ReadUInt32BigEndian(payload);
        var puidLength = payload[4];
        // The address length byte must exist before it is indexed.
        if (payload.Length < 5 + puidLength + 1) return false;
        var addrLength = payload[5 + puidLength];
        // Exact length is required, and trailing bytes are refused.
        if (payload.Length != 6 + puidLength + addrLength) return false;
        productUserId = Encoding.ASCII.GetString(payload.Slice(5, puidLength));
        ip = Encoding.ASCII.GetString(payload.Slice(6 + puidLength, addrLength));
        // Only the product user id is validated; the address is returned as sent.
        return EacChannel.IsValidProductUserId(productUserId);
    }

    /// <summary>
    /// The data can be at most 2044 bytes, because Build caps the payload at 2048.
    /// </summary>
    public static byte[] BuildWithId(byte type, uint id, ReadOnlySpan<byte> data)
    {
        var payload = new byte[4 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(payload, id);
        data.CopyTo(payload.AsSpan(4));
        return EacFrame.Build(type, payload);
    }

    public static bool TryParseWithId(ReadOnlySpan<byte> payload, out uint id, out ReadOnlySpan<byte> data)
    {
        id = 0; data = default;
        if (payload.Length < 4) return false;
        id = BinaryPrimitives.ReadUInt32BigEndian(payload);
        // data is a slice of payload and must be copied before the buffer is reused.
        data = payload[4..];
        return true;
    }

    public static byte[] BuildActionRequired(uint id, uint action, uint reason, string text)
    {
        // The text is cleaned here and again on parse, so spaces arrive as '_'.
        var b = Encoding.UTF8.GetBytes(EacChannel.CleanText(text));
        var payload = new byte[4 + 8 + b.Length];
        BinaryPrimitives.WriteUInt32BigEndian(payload, id);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4), action);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8), reason);
        b.CopyTo(payload, 12);
        return EacFrame.Build(ActionRequired, payload);
    }

    public static bool TryParseActionRequired(ReadOnlySpan<byte> payload, out uint id, out uint action, out uint reason, out string text)
    {
        action = reason = id = 0; text = "";
        if (payload.Length < 12) return false;
        id = BinaryPrimitives.ReadUInt32BigEndian(payload);
        action = BinaryPrimitives.ReadUInt32BigEndian(payload[4..]);
        reason = BinaryPrimitives.ReadUInt32BigEndian(payload[8..]);
        // The frame cap bounds the text. Cleaning clips it to 200 chars.
        text = EacChannel.CleanText(Encoding.UTF8.GetString(payload[12..]));
        return true;
    }

    public static byte[] BuildHello(bool sdkReady, string info)
    {
        var b = Encoding.UTF8.GetBytes(EacChannel.CleanText(info, 120));
        var payload = new byte[2 + b.Length];
        payload[0] = Version;
        payload[1] = (byte)(sdkReady ? FlagSdkReady : 0);
        b.CopyTo(payload, 2);
        return EacFrame.Build(Hello, payload);
    }

    public static bool TryParseHello(ReadOnlySpan<byte> payload, out bool sdkReady, out string info)
    {
        sdkReady = false; info = "";
        // A version mismatch rejects the whole hello.
        if (payload.Length < 2 || payload[0] != Version) return false;
        // Flag bits other than FlagSdkReady are ignored.
        sdkReady = (payload[1] & FlagSdkReady) != 0;
        info = EacChannel.CleanText(Encoding.UTF8.GetString(payload[2..]), 120);
        return true;
    }
}
