namespace Mirage.Core.Battle;

/// <summary>
/// The zone-server combat vocabulary - the opcodes the stock client and the zone
/// server share. Use these rather than repeating the magic numbers elsewhere.
/// </summary>
public static class ZoneOpcodes
{
    /// <summary>
    /// Each opcode must equal the value the stock client uses. Renumbering one breaks decoding of
    /// that message on both sides.
    /// </summary>
    public const ushort CharBase = 4152;
    public const ushort MapLoginAck = 6146;
    /// <summary>
    /// LoginCharacter, Characters, RegenMob and Mobs are consecutive (7174-7177). Check a new code
    /// against this run before adding it.
    /// </summary>
    public const ushort LoginCharacter = 7174;
    public const ushort Characters = 7175;
    public const ushort RegenMob = 7176;
    public const ushort Mobs = 7177;

    /// <summary>
    /// Combat opcodes sit in the 92xx range. Adjacent pairs such as Swing/SomeoneSwing (9288/9289)
    /// and AreaDot/Reflect (9306/9307) are separate messages, not offsets of one base.
    /// </summary>
    public const ushort TargetInfo = 9218;
    public const ushort Dot = 9276;
    public const ushort Swing = 9288;
    public const ushort SomeoneSwing = 9289;
    public const ushort ReallyKill = 9290;
    public const ushort Skill = 9298;
    public const ushort AreaDot = 9306;
    public const ushort Reflect = 9307;

    /// <summary>Stock name field width - `char szName[0x14]`. An unnamed slot reads as all zeros.</summary>
    public const int NameBytes = 20;
}

/// <summary>
/// Combat-knowledge consumers. A sink is an ADDITIVE consumer: it mirrors facts the
/// client's own handlers already compute, and must never mutate the bytes the stock
/// client receives.
///
/// Name operations are span-based so the hot path stays allocation-free.
/// </summary>
public interface IZoneSink
{
    /// <summary>Raw name bytes of YOUR OWN avatar.</summary>
    void OwnName(ReadOnlySpan<byte> name);
    /// <summary>Your own avatar's handle.</summary>
    void OwnHandle(ushort handle);

    /// <summary>A PLAYER avatar: has a name and class, and may carry a guild.</summary>
    void Player(ushort handle, ReadOnlySpan<byte> name, byte cls, uint guild);
    /// <summary>An NPC/monster: handle and mob id.</summary>
    void Mob(ushort handle, ushort mobId);
    /// <summary>
    /// A <c>TargetInfo</c> (op 9218) header: the avatar's combat <c>order</c> plus its
    /// HP bar (<c>hp</c>/<c>maxHp</c>).
    /// </summary>
    void TargetInfo(ushort handle, uint hp, uint maxHp, ushort order);

    /// <summary>An attack was applied.</summary>
    void Hit(in HitEvent e);

    /// <summary>
    /// <paramref name="dead"/> was killed by <paramref name="attacker"/>.
    /// </summary>
    void Killed(ushort dead, ushort attacker);
}
