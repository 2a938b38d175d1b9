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
public static partial class EacService
{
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
