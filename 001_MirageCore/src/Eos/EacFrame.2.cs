using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mirage.Core.Eos;

/// The client<->monitor frame format.
///
/// Frames are length-prefixed (big-endian uint16, which is the length of
/// [type][payload]) with a one-byte type.
public static class EacFrame
{
    /// <summary>
    /// The payload is capped at 2048 bytes, so the prefix ranges from 1 to 2049. For example, a
    /// 3-byte payload gives a 6-byte frame with prefix 0x0004.
    /// </summary>
    public const int MaxPayload = 2048;
    public const int HeaderLength = 2;

    /// [uint16 length][type][payload]
    public static byte[] Build(byte type, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayload) throw new ArgumentException($"A frame payload is at most {MaxPayload} bytes.", nameof(payload));
        var frame = new byte[HeaderLength + 1 + payload.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)(1 + payload.Length));
        frame[HeaderLength] = type;
        payload.CopyTo(frame.AsSpan(HeaderLength + 1));
        return frame;
    }

    public enum ReadStatus { NeedMore, Complete, Malformed }

    /// Pull one frame off the front of a buffer. Sets consumed to how many
    /// bytes to discard; payload is a slice of the buffer (copy it before discarding).
    public static ReadStatus TryRead(ReadOnlySpan<byte> buffer, out byte type, out ReadOnlySpan<byte> payload, out int consumed)
    {
        type = 0; payload = default; consumed = 0;
        if (buffer.Length < HeaderLength) return ReadStatus.NeedMore;
        var length = BinaryPrimitives.ReadUInt16BigEndian(buffer);
        // A bad length is rejected before waiting for the body, so a bogus prefix cannot make a
        // caller buffer up to 65535 bytes.
        if (length < 1 || length > 1 + MaxPayload) return ReadStatus.Malformed;
        if (buffer.Length < HeaderLength + length) return ReadStatus.NeedMore;
        type = buffer[HeaderLength];
        payload = buffer.Slice(HeaderLength + 1, length - 1);
        consumed = HeaderLength + length;
        return ReadStatus.Complete;
    }

    /// Read of one whole frame from an open stream. Returns null on a clean
    /// EOF at a frame boundary; throws on a truncated frame or a malformed length.
    public static async Task<(byte Type, byte[] Payload)?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[HeaderLength];
        // Reading one byte first lets a close before any byte return null. A close after that byte
        // throws from ReadExactlyAsync.
        var first = await stream.ReadAsync(header.AsMemory(0, 1), ct).ConfigureAwait(false);
        if (first == 0) return null;
        await stream.ReadExactlyAsync(header.AsMemory(1, 1), ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt16BigEndian(header);
        if (length < 1 || length > 1 + MaxPayload) throw new InvalidDataException("Malformed EAC frame length.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        // The payload is copied out of the body, so the result owns its bytes.
        return (body[0], body.AsSpan(1).ToArray());
    }
}
