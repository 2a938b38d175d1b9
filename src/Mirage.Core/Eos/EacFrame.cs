using System.Buffers.Binary;

namespace Mirage.Core.Eos;

/// <summary>
/// The framing both gateway legs use — a big-endian uint16 length, one type
/// byte, and a body — so the channel control protocol and the service reporting
/// protocol speak it identically. Nothing here touches a socket except
/// <see cref="ReadAsync"/>; the rest works over spans, which is what lets the
/// parsers be exercised without a network.
/// </summary>
public static partial class EacFrame
{
    /// <summary>The gateway's own ceiling. A body is a key handoff or a short report, never a file.</summary>
    public const int MaxPayload = 2048;

    /// <summary>Bytes for the length prefix itself.</summary>
    public const int HeaderLength = 2;

    /// <summary>Frame and serialise one message: length, type byte, body.</summary>
    public static byte[] Build(byte type, ReadOnlySpan<byte> payload)
    {
        // This cap keeps the ushort length from wrapping and matches what TryRead accepts.
        if (payload.Length > MaxPayload)
            throw new ArgumentException($"A frame payload is at most {MaxPayload} bytes.", nameof(payload));
        var frame = new byte[HeaderLength + 1 + payload.Length];
        // The length counts the type byte plus the payload, not the prefix itself. A 10-byte
        // payload writes 11 and makes a 13-byte frame.
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)(1 + payload.Length));
        frame[HeaderLength] = type;
        payload.CopyTo(frame.AsSpan(HeaderLength + 1));
        return frame;
    }

    public enum ReadStatus
    {
        /// <summary>The buffer does not hold a whole frame yet — read more and try again.</summary>
        NeedMore,
        Complete,
        /// <summary>The length field is impossible. The sender is not speaking the protocol; close.</summary>
        Malformed,
    }

    /// <summary>Read one frame from a stream; null on a clean end before the first byte.</summary>
    public static async Task<(byte Type, byte[] Payload)?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[HeaderLength];
        // The first byte is read alone so that an end before any byte returns null. An end after
        // that byte throws from ReadExactlyAsync.
        int r = await stream.ReadAsync(header.AsMemory(0, 1), ct).ConfigureAwait(false);
        if (r == 0) return null;
        await stream.ReadExactlyAsync(header.AsMemory(1, 1), ct).ConfigureAwait(false);
        ushort length = BinaryPrimitives.ReadUInt16BigEndian(header);
        if (length < 1 || length > MaxPayload + 1)
            throw new InvalidDataException("Malformed EAC frame length.");
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        // body[0] always exists because length is at least 1. The payload is copied out and may be
        // empty.
        return (body[0], body.AsSpan(1).ToArray());
    }
}
