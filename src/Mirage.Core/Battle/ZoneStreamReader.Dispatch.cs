using System.Buffers.Binary;

namespace Mirage.Core.Battle;

/// <summary>
/// ZONE socket receive stream. Byte stream → length-prefixed messages → opcode dispatch to <see cref="IZoneSink"/>.
/// </summary>
public sealed partial class ZoneStreamReader
{
    /// <summary>Decodes one message and forwards it to <see cref="IZoneSink"/>.</summary>
    public void Dispatch(ushort op, ReadOnlySpan<byte> b)
    {
        switch (op)
        {
            case ZoneOpcodes.CharBase when b.Length >= 2 + 20 + 2:
                _sink.OwnName(b.Slice(4, 20));
                break;
            case ZoneOpcodes.MapLoginAck when b.Length >= 2:
                _sink.OwnHandle(U16(b, 0));
                break;
            case ZoneOpcodes.LoginCharacter when b.Length >= 194:
                // The length check covers the 4-byte read at offset 190.
                _sink.Player(U16(b, 0), b.Slice(2, 20), b[32], U32(b, 190));
                break;
            case ZoneOpcodes.Characters when b.Length >= 1:
            {
                int n = b[0];
                // Stops at the declared count or at the first item that does not fit whole. A
                // truncated tail is dropped.
                for (int i = 0; i < n && 1 + 235 * (i + 1) <= b.Length; i++)
                {
                    var it = b.Slice(1 + 235 * i, 235);
                    _sink.Player(U16(it, 0), it.Slice(2, 20), it[32], U32(it, 190));
                }
                break;
            }
            case ZoneOpcodes.RegenMob when b.Length >= 5:
                _sink.Mob(U16(b, 0), U16(b, 3));
                break;
            case ZoneOpcodes.Mobs when b.Length >= 1:
            {
                int n = b[0];
                for (int i = 0; i < n && 1 + 149 * (i + 1) <= b.Length; i++)
                {
                    var it = b.Slice(1 + 149 * i, 149);
                    _sink.Mob(U16(it, 0), U16(it, 3));
                }
                break;
            }
            case ZoneOpcodes.TargetInfo when b.Length >= 30:
                _sink.TargetInfo(U16(b, 1), U32(b, 3), U32(b, 7), U16(b, 28));
                break;
            case ZoneOpcodes.Swing when b.Length >= 14:
            {
                ushort f = U16(b, 4);
                // Wire bits 0x2 and 0x4 swap places in Flags, while 0x1 and 0x8 keep theirs. For
                // example, f = 0x3 gives 0x5.
                ushort fl = (ushort)(((f & 0x1) != 0 ? HitFlags.Crit : 0)
                    | ((f & 0x2) != 0 ? HitFlags.Resist : 0)
                    | ((f & 0x4) != 0 ? HitFlags.Miss : 0)
                    | ((f & 0x8) != 0 ? HitFlags.Block : 0));
                bool heal = (f & 0x40) != 0;
                // A heal carries Wire -1 instead of an amount.
                _sink.Hit(new HitEvent(U16(b, 0), U16(b, 2), heal ? -1 : U16(b, 6), false, U32(b, 8), U16(b, 12),
                    Flags: fl, Src: HitFlags.SrcSwing, Skill: 0, Heal: heal));
                break;
            }
            case ZoneOpcodes.SomeoneSwing when b.Length >= 2 + 2 + 1 + 4 + 2:
                _sink.Hit(new HitEvent(U16(b, 0), U16(b, 2), -1, false, U32(b, 5), U16(b, 9),
                    Flags: (b[4] & 0x1) != 0 ? HitFlags.Miss : (ushort)0, Src: HitFlags.SrcSomeone, Skill: 0, Heal: false));
                break;
            case ZoneOpcodes.Skill when b.Length >= 2 + 2 + 1:
            {
                ushort agg = U16(b, 0), port = U16(b, 2);
                int n = b[4];
                for (int i = 0; i < n && 5 + 14 * (i + 1) <= b.Length; i++)
                {
                    var it = b.Slice(5 + 14 * i, 14);
                    ushort f = U16(it, 2);
                    // Item bits map differently from Swing: 0x2 becomes 0x1, 0x40 becomes 0x4,
                    // and 0x10 marks a heal.
                    ushort fl = (ushort)(((f & 0x2) != 0 ? HitFlags.Crit : 0)
                        | ((f & 0x4) != 0 ? HitFlags.Miss : 0)
                        | ((f & 0x8) != 0 ? HitFlags.Block : 0)
                        | ((f & 0x40) != 0 ? HitFlags.Resist : 0));
                    // Attacker comes from the header and the defender from each 14-byte item.
                    // Skill holds the header's first field.
                    _sink.Hit(new HitEvent(port, U16(it, 0), U32(it, 4), true, U32(it, 8), U16(it, 12),
                        Flags: fl, Src: HitFlags.SrcSkill, Skill: agg, Heal: (f & 0x10) != 0));
                }
                break;
            }
            case ZoneOpcodes.Dot when b.Length >= 13:
                // No attacker in this message; Attacker=0.
                _sink.Hit(new HitEvent(0, U16(b, 0), b[12] == 0 ? U16(b, 6) : 0, false, U32(b, 2), U16(b, 10),
                    Flags: HitFlags.Dot, Src: HitFlags.SrcDot, Skill: U16(b, 8), Heal: false));
                break;
            case ZoneOpcodes.AreaDot when b.Length >= 2 + 2 + 1:
            {
                ushort v = U16(b, 0);
                int n = b[4];
                for (int i = 0; i < n && 5 + 12 * (i + 1) <= b.Length; i++)
                {
                    var it = b.Slice(5 + 12 * i, 12);
                    _sink.Hit(new HitEvent(0, U16(it, 0), U32(it, 6), true, U32(it, 2), U16(it, 10),
                        Flags: HitFlags.Dot, Src: HitFlags.SrcAreaDot, Skill: v, Heal: false));
                }
                break;
            }
            case ZoneOpcodes.Reflect when b.Length >= 2 + 2 + 4 + 2 + 2 + 2:
                _sink.Hit(new HitEvent(U16(b, 2), U16(b, 4), U16(b, 10), false, U32(b, 6), U16(b, 12),
                    Flags: HitFlags.Reflect, Src: HitFlags.SrcReflect, Skill: U16(b, 0), Heal: false));
                break;
            case ZoneOpcodes.ReallyKill when b.Length >= 4:
                _sink.Killed(U16(b, 0), U16(b, 2));
                break;
        }
    }
}
