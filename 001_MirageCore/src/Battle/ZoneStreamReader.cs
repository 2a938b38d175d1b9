using System.Buffers.Binary;

namespace Mirage.Core.Battle;

/// <summary>
/// Compact form of one hit, copied out of the reader's scratch buffer so a subscriber may keep it past the callback.
/// </summary>
public readonly record struct HitEvent(
    ushort Attacker, ushort Defender, long Wire, bool Wire32, uint Rest,
    ushort Order, ushort Flags, byte Src, ushort Skill, bool Heal);

/// <summary>
/// Receives the fields the reader decodes from each zone message.
/// </summary>
public interface IZoneSink
{
    void TargetInfo(ushort handle, uint hp, uint maxHp, ushort level);
    void Player(ushort handle, ReadOnlySpan<byte> name, byte job, uint hp);
    void Mob(ushort handle, ushort monNum);
    void Killed(ushort killer, ushort killed);
    void OwnHandle(ushort handle);
    void OwnName(ReadOnlySpan<byte> name);
    void Hit(in HitEvent hit);
}

/// <summary>
/// Reassembles the inbound zone server stream into decoded messages.
///
/// A message is <c>[len:u8][len bytes]</c>, the first two bytes of the body being the opcode. A length byte
/// of zero escapes to a 16 bit length in the two bytes after it. A message can straddle two reads, and
/// bodies shorter than the opcode are skipped.
/// </summary>
public sealed class ZoneStreamReader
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

    /// <summary>
    /// b is the body after the two opcode bytes.
    /// </summary>
    public void Dispatch(ushort op, ReadOnlySpan<byte> b)
    {
        switch (op)
        {
            case 0x1038 when b.Length >= 24: _sink.OwnName(b.Slice(4, 20)); break;
            case 0x1802 when b.Length >= 2: _sink.OwnHandle(U16(b, 0)); break;
            case 0x1C08 when b.Length >= 5: _sink.Mob(U16(b, 0), U16(b, 3)); break;
            // Count-prefixed, so the length must cover every entry the count promises, not merely one.
            case 0x1C09 when b.Length >= 1:
                for (int at = 1, n = b[0]; at < 1 + 149 * n && at + 149 <= b.Length; at += 149)
                {
                    var e = b.Slice(at, 149);
                    _sink.Mob(U16(e, 0), U16(e, 3));
            } break;
            case 0x2402 when b.Length >= 30: _sink.TargetInfo(U16(b, 1), U32(b, 3), U32(b, 7), U16(b, 28)); break;
            case 0x1C06 when b.Length >= 194: _sink.Player(U16(b, 0), b.Slice(2, 20), b[32], U32(b, 190)); break;
            case 0x1C07 when b.Length >= 1:
                // Stops at the count or at the last whole 235 byte entry, whichever comes first; a
                // truncated entry is ignored and n = 0 yields nothing.
                for (int at = 1, n = b[0]; at < 1 + 235 * n && at + 235 <= b.Length; at += 235)
                {
                    var e = b.Slice(at, 235);
                    _sink.Player(U16(e, 0), e.Slice(2, 20), e[32], U32(e, 190));
            } break;
            case 0x2448 when b.Length >= 14:
                {
                    // Flag bits are remapped, 1→1, 2→4, 4→2, 8→8; f = 0x46 gives g = 6 and heal.
                    ushort f = U16(b, 4), g = 0;
                    if ((f & 1) != 0) g |= 1;
                    if ((f & 2) != 0) g |= 4;
                    if ((f & 4) != 0) g |= 2;
                    if ((f & 8) != 0) g |= 8;
                    bool heal = (f & 64) != 0;
                    // Src records which opcode produced the hit, 0 through 5.
                    _sink.Hit(new HitEvent(
                        U16(b, 0), U16(b, 2), heal ? -1 : U16(b, 6), false, U32(b, 8), U16(b, 12), g, 0, 0, heal));
                } break;
            case 0x2449 when b.Length >= 11: _sink.Hit(new HitEvent(
                U16(b, 0), U16(b, 2), -1, false, U32(b, 5), U16(b, 9), (b[4] & 1) != 0 ? (ushort)2 : (ushort)0, 1, 0, false)); break;
            // Entries are 14 bytes after a 5 byte header; attacker and skill come from the header,
            // not the entry.
            case 0x2452 when b.Length >= 5: for (int i = 0, n = b[4]; i < n && 5 + 14 * (i + 1) <= b.Length; i++)
                {
                    var e = b.Slice(5 + 14 * i, 14);
                    ushort f = U16(e, 2), g = 0;
                    if ((f & 2) != 0) g |= 1;
                    if ((f & 4) != 0) g |= 2;
                    if ((f & 8) != 0) g |= 8;
                    if ((f & 64) != 0) g |= 4;
                    _sink.Hit(new HitEvent(U16(b, 2), U16(e, 0),
                        U32(e, 4), true, U32(e, 8), U16(e, 12),
                        g, 2, U16(b, 0), (f & 16) != 0));
                } break;
            case 0x243C when b.Length >= 13: _sink.Hit(new HitEvent(
                0, U16(b, 0), b[12] == 0 ? U16(b, 6) : 0, false, U32(b, 2), U16(b, 10), 64, 3, U16(b, 8), false)); break;
            case 0x245A when b.Length >= 5: for (int i = 0, n = b[4]; i < n && 5 + 12 * (i + 1) <= b.Length; i++)
                {
                    var e = b.Slice(5 + 12 * i, 12);
                    _sink.Hit(new HitEvent(0, U16(e, 0), U32(e, 6), true, U32(e, 2), U16(e, 10), 64, 4, U16(b, 0), false));
                } break;
            case 0x245B when b.Length >= 14: _sink.Hit(new HitEvent(
                U16(b, 2), U16(b, 4), U16(b, 10), false, U32(b, 6), U16(b, 12), 128, 5, U16(b, 0), false)); break;
            case 0x244A when b.Length >= 4: _sink.Killed(U16(b, 0), U16(b, 2)); break;
            default: break;
        }
    }
}
