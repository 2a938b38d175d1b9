/*
 * Immutable records holding one fight's summary fields and a list of per-player entries.
 */
using System;
using System.Collections.Generic;

namespace Mirage.Core.Battle;

/// <summary>
/// Killer may be null, and record equality compares it and the Players list by reference.
/// </summary>
public sealed record FightRecord(
    string Zone, ushort MobId,
    DateTimeOffset Start, DateTimeOffset End,
    ulong Total, uint MaxHp, ulong Unattributed,
    IReadOnlyList<FightPlayer> Players, byte[]? Killer);

/// <summary>
/// Equality compares Name by array reference, so two equal byte sequences in separate arrays are
/// unequal.
/// </summary>
public sealed record FightPlayer(byte[] Name, byte Cls, ulong Dmg, uint Hits, ulong Healed, ulong Taken);
