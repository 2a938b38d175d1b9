namespace Mirage.Core.Battle;

/// <summary>
/// One hit, damage or heal event decoded from the zone stream.
/// </summary>
public readonly record struct HitEvent(
    ushort Attacker, ushort Defender, long Wire, bool Wire32, uint Rest,
    ushort Order, ushort Flags, byte Src, ushort Skill, bool Heal);
