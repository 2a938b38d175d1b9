using System.Buffers.Binary;

namespace Mirage.Core.Battle;

/// <summary>
/// Reassembles the inbound zone server stream into decoded messages.
///
/// A message is <c>[len:u8][len bytes]</c>, the first two bytes of the body being the opcode. A length byte
/// of zero escapes to a 16 bit length in the two bytes after it. A message can straddle two reads, and
/// bodies shorter than the opcode are skipped.
/// </summary>
public sealed partial class ZoneStreamReader
{
    /// <summary>
    /// Largest message is a 3 byte escaped header plus a 0xFFFF body, 3 + 65535 = 0x10002 bytes;
    /// the buffer holds two of them.
    /// </summary>
    private const int MaxMessage = 0x10000 + 2;

    private readonly byte[] _buf = new byte[2 * MaxMessage];
    private readonly IZoneSink _sink;
    private int _have;

    public ZoneStreamReader(IZoneSink sink) => _sink = sink;

    /// <summary>Set once the buffer could take no more input or a callback threw:
    /// from here <see cref="Feed"/> drops everything.</summary>
    public bool Broken { get; private set; }

    /// <summary>Opcodes dispatched, including the ones nothing here reads.</summary>
    public long Messages { get; private set; }

    public void Feed(ReadOnlySpan<byte> data)
    {
        // Once broken, input is dropped because the stream position can no longer be trusted.
        if (Broken) return;
        try
        {
            while (data.Length > 0)
            {
                int n = Math.Min(data.Length, _buf.Length - _have);
                // No room left, so mark broken instead of looping forever on the same data.
                if (n == 0) { Broken = true; return; }
                data[..n].CopyTo(_buf.AsSpan(_have));
                _have += n;
                data = data[n..];
                Drain();
            }
        }
        catch
        {
            Broken = true;
        }
    }

    private void Drain()
    {
        int at = 0;
        while (true)
        {
            int left = _have - at;
            if (left < 1) break;
            int len = _buf[at], header = 1;
            if (len == 0)
            {
                if (left < 3) break;
                // Little endian: bytes 00 34 12 give len 0x1234 and header 3.
                len = _buf[at + 1] | (_buf[at + 2] << 8);
                header = 3;
            }
            // A partial message stays buffered until the next Feed completes it.
            if (left < header + len) break;
            // Bodies of 0 or 1 bytes are still consumed, just not dispatched.
            if (len >= 2)
            {
                // Spans passed to the sink, names included, point into _buf and are overwritten
                // after the callback returns.
                var msg = _buf.AsSpan(at + header, len);
                Messages++;
                Dispatch(BinaryPrimitives.ReadUInt16LittleEndian(msg), msg[2..]);
            }
            at += header + len;
        }
        // Moves the unfinished tail to the front so the next read appends after it.
        if (at > 0) { _buf.AsSpan(at, _have - at).CopyTo(_buf); _have -= at; }
    }

    private static ushort U16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);
    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
}
