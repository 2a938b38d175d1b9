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
public static partial class EacFrame
{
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
}
