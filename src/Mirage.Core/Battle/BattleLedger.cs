/*
 * Keeps per-zone battle ledgers built from the event lines of several client connections. Each
 * Connection passes names, handles, mob ids, hit-point readings, hits and death notices to the
 * ledger under its zone's lock. Hits on mobs get their 16-bit order numbers unwrapped and are
 * de-duplicated. They then wait in a per-fight sorted pending queue for Settle and are applied in
 * order, so damage can come from the drop in hit points between consecutive lines rather than from
 * a wire value cut to 16 bits. Damage to and healing of players is credited straight into the
 * attacking mob's fight. A finished fight's summary goes to FightEnded and its FightRecord to
 * FightRecorded, both outside the lock; Snapshot renders a fight as text, which Parse reads back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Mirage.Core.Battle;

/// <summary>
/// Encounter tracking: damage per attacker per mob, shared across every
/// connection that feeds the same zone.
/// </summary>
public sealed class BattleLedger
{
    /// <summary>How long a line is held back so that earlier-ordered lines can land first.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    /// <summary>How long a mob with no activity stays known.</summary>
    public static readonly TimeSpan FightTtl = TimeSpan.FromMinutes(10);

    /// <summary>How long after a death the next line on the same handle starts a new fight.</summary>
    public static readonly TimeSpan HandleReuse = TimeSpan.FromSeconds(3);

    /// <summary>How long a learned wire-to-true damage pairing is trusted.</summary>
    public static readonly TimeSpan LearnedFor = TimeSpan.FromMinutes(2);

    /// <summary>History bound per zone, live and previous fights together.</summary>
    public const int MaxFightsPerZone = 600;

    /// <summary>Newest hits kept per fight, enough to read its shape.</summary>
    public const int MaxLog = 64;

    /// <summary>Ceiling on held-back lines per fight, against floods.</summary>
    public const int MaxPending = 20_000;

    /// <summary>Order numbers remembered per object to drop repeated lines.</summary>
    public const int MaxSeen = 4096;

    /// <summary>Ceiling on distinct attackers credited per fight.</summary>
    public const int MaxParticipants = 64;

    /// <summary>
    /// Bits of a hit's flags: crit and miss are read from the event as it arrived, while Apply sets
    /// derived when the damage did not come straight from the wire value and kill on the line that
    /// ended the fight.
    /// </summary>
    const int FlagCrit = 1;
    const int FlagMiss = 2;
    const int FlagDerived = 16;
    const int FlagKill = 32;

    /// <summary>
    /// Clock for every timestamp here, including the ages of learned damage pairings checked in
    /// Recover16 and Learn.
    /// </summary>
    readonly Func<DateTimeOffset> _now;

    /// <summary>Every open zone, keyed by name case-insensitively.</summary>
    readonly Dictionary<string, Zone> _zones =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Completed fights waiting to be handed to <see cref="FightRecorded"/>.</summary>
    readonly ConcurrentQueue<FightRecord> _records = new();

    /// <summary>
    /// Fires (off the lock) for the death that just closed a battle, with the
    /// report as it is then.
    /// </summary>
    public Action<string>? FightEnded { get; set; }

    /// <summary>Fires (off the lock) for each completed fight, for recording.</summary>
    public Action<FightRecord>? FightRecorded { get; set; }

    /// <summary>Creates a ledger; <paramref name="now"/> supplies the clock, UTC by default.</summary>
    public BattleLedger(Func<DateTimeOffset>? now = null) =>
        _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Hands queued records to FightRecorded outside any zone lock; an exception from the
    /// subscriber is caught per record, so the rest of the queue is still delivered and the feed
    /// caller never sees it.
    /// </summary>
    void DrainRecords()
    {
        while (_records.TryDequeue(out var record))
            try { FightRecorded?.Invoke(record); }
            catch { }
    }

    /// <summary>
    /// Zones are created on first use; the lock on _zones guards only this map, while each zone's
    /// own data is guarded by its Lock.
    /// </summary>
    Zone ZoneFor(string name)
    {
        lock (_zones)
        {
            if (!_zones.TryGetValue(name, out var zone))
                _zones[name] = zone = new Zone(name);
            return zone;
        }
    }

    /// <summary>Opens a feed for one client connection in a zone.</summary>
    public Connection Open(string zone, string address)
    {
        var z = ZoneFor(zone);
        // The address is normalised before it is stored, because Snapshot compares stored
        // addresses with a normalised caller address.
        var conn = new Connection(this, z, Plain(address));
        lock (z.Lock)
            z.Conns.Add(conn);
        return conn;
    }

    /// <summary>
    /// Reduces an IPv4-mapped IPv6 text form to its IPv4 part by dropping the seven-character
    /// prefix; anything without that prefix and a dot is returned unchanged.
    /// </summary>
    static string Plain(string address)
    {
        if (!address.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase) || !address.Contains('.'))
            return address;
        return address.Substring(7);
    }

    /// <summary>
    /// Names arrive as fixed byte fields; everything from the first zero byte on is cut off, and
    /// the result is copied so the caller's buffer may be reused.
    /// </summary>
    static byte[] TrimName(ReadOnlySpan<byte> name)
    {
        int end = name.IndexOf((byte)0);
        return (end < 0 ? name : name.Slice(0, end)).ToArray();
    }

    /// <summary>
    /// Records a hit-point reading for a handle. The reading updates the object's latest and
    /// latest-alive points and, while the handle has a live fight, becomes a pending point entry in
    /// its order slot so later chained hits can measure damage from it.
    /// </summary>
    void OnPoint(Zone z, ushort h, uint hp, uint maxHp, ushort order, DateTimeOffset now)
    {
        var obj = z.ObjOf(h);
        // Once a death is older than HandleReuse, any new line on the handle belongs to a
        // different mob, so the old fight moves to Previous and the order history starts over.
        if (obj.DiedAt is { } died && now - died > HandleReuse)
        {
            Retire(z, h, now);
            obj.Reset();
        }
        long u = obj.Unwrap(order);
        if (maxHp > 0)
            obj.MaxHp = maxHp;
        // Point only moves forward in order, so a late reading never overwrites a newer one.
        if (obj.Point == null || u >= obj.Point.Value.U)
        {
            obj.Point = (u, hp);
            obj.PointAt = now;
        }
        // A zero reading never replaces Alive; it keeps the last nonzero hit points, which a kill
        // line later uses as its damage.
        if (hp > 0 && (obj.Alive == null || u >= obj.Alive.Value.U))
        {
            obj.Alive = (u, hp);
            obj.AliveAt = now;
        }
        if (z.Fights.TryGetValue(h, out var f) && !f.Final.Dead)
        {
            if (maxHp > 0)
                f.MaxHp = maxHp;
            f.Note($"P{order}:{hp}@{(long)(now - f.Start).TotalMilliseconds}");
            // Points at or below the last applied order are not queued, and an existing entry at
            // the same order (a hit) is never replaced by a point.
            if (u > f.Final.PrevU && !f.Pending.ContainsKey(u))
                f.Pending[u] = new Entry { IsPoint = true, Hp = hp, At = now };
            f.LastActivity = now;
        }
    }

    /// <summary>
    /// Entry for every hit line under the zone lock. It returns the fight-over line when this hit
    /// ended a fight, or null otherwise.
    /// </summary>
    string? OnHit(Zone z, HitEvent e, DateTimeOffset now)
    {
        Prune(z, now);
        // Hits on players never open a mob fight; they only credit damage taken or healing.
        if (z.IsPlayer(e.Defender))
        {
            OnPlayerHit(z, in e, now);
            return null;
        }
        // A heal on a mob carries no damage to credit, so only its remaining hit points are kept,
        // as a reading.
        if (e.Heal)
        {
            OnPoint(z, e.Defender, e.Rest, 0, e.Order, now);
            return null;
        }

        var obj = z.ObjOf(e.Defender);
        if (obj.DiedAt is { } died && now - died > HandleReuse)
        {
            Retire(z, e.Defender, now);
            obj.Reset();
        }
        long u = obj.Unwrap(e.Order);
        if (!z.Fights.TryGetValue(e.Defender, out var f))
        {
            f = NewFight(z, e.Defender, obj, now);
        }
        else if (f.Final.PrevU != long.MinValue && u < f.Final.PrevU - 1000 && f.LastHp > 0 && e.Rest > f.LastHp)
        {
            // An order more than 1000 behind the last applied one, carrying more hit points than
            // last seen, means the handle was reused without a seen death. For example, PrevU
            // 5000, order unwrapping to 3000, LastHp 200 and Rest 9000: the old fight is retired,
            // the order history reset, and the order unwrapped afresh into a new fight.
            Retire(z, e.Defender, now);
            obj.Reset();
            u = obj.Unwrap(e.Order);
            f = NewFight(z, e.Defender, obj, now);
        }
        f.LastActivity = now;
        // Trail code: K for a kill line, H for a hit, then raw order, remaining hit points, wire
        // value, source and milliseconds since the fight began.
        f.Note($"{(e.Rest == 0 ? "K" : "H")}{e.Order}:{e.Rest}:{e.Wire}:{e.Src}@{(long)(now - f.Start).TotalMilliseconds}");

        if (e.Rest == 0)
        {
            // Only the first kill line becomes the kill entry; later ones merge into it while it
            // is still pending, and are dropped once it has been applied.
            if (f.KillU is { } killU)
            {
                if (f.Pending.TryGetValue(killU, out var kill))
                    Merge(kill, in e);
                return null;
            }
            // A fight already ended by a kill hit ignores further kills, but one ended only by a
            // death notice still takes its kill hit so the damage and killer get credited.
            if (f.Final.Dead && !f.Final.DeadFromNotice)
                return null;
            // The kill is placed one past the highest order seen, applied or pending, so it is
            // applied last. Example: PrevU 40 with 41 to 43 pending puts the kill at 44, whatever
            // its own order number was.
            long top = f.Final.PrevU;
            if (f.Pending.Count > 0)
                top = Math.Max(top, f.Pending.Keys.Max());
            if (top != long.MinValue)
                u = top + 1;
            f.KillU = u;
            f.KillRawOrder = e.Order;
            f.LastRawOrder = (ushort)obj.Last;
            f.Pending[u] = new Entry { Ev = e, At = now };
            // Every pending line is flushed only when a notice has already ended the fight;
            // otherwise just the settled ones are applied and the kill waits its turn.
            Finalize(z, f, now, f.Final.DeadFromNotice);
            return f.Final.Dead ? EndLine(z, f) : null;
        }

        // A hit can carry the order that a held-back kill was placed at; the kill moves past every
        // pending order, so it is still applied last and the hit takes the slot.
        if (f.KillU == u && f.Pending.Remove(u, out var heldKill))
        {
            // Example: the kill sits at 44 and a hit with order 44 arrives while 45 is pending;
            // the kill moves to 46 and the hit takes 44.
            f.KillU = Math.Max(u, f.Pending.Count > 0 ? f.Pending.Keys.Max() : u) + 1;
            f.Pending[f.KillU.Value] = heldKill;
        }
        // A hit whose order already has an entry either replaces a held point or merges with an
        // earlier copy of the same hit, and is never queued twice.
        if (f.Pending.TryGetValue(u, out var have))
        {
            if (have.IsPoint)
            {
                have.IsPoint = false;
                have.Ev = e;
                // The repeat check below is not reached, so the order is marked seen here.
                obj.FirstTime(u);
            }
            else
            {
                Merge(have, in e);
            }
            return null;
        }
        // Orders seen before are repeats from another connection feeding the same zone and are
        // dropped.
        if (!obj.FirstTime(u))
            return null;
        // A full queue is flushed completely, settled or not, before the new line is added.
        if (f.Pending.Count >= MaxPending)
            Finalize(z, f, now, true);
        // A line for an order that has already been passed is applied at once as out of order: it
        // adds its damage but does not move the chain of orders and hit points.
        if (u <= f.Final.PrevU)
            Apply(z, f, f.Final, u, new Entry { Ev = e, At = now }, true);
        else
            f.Pending[u] = new Entry { Ev = e, At = now };
        Finalize(z, f, now, false);
        return f.Final.Dead ? EndLine(z, f) : null;
    }

    /// <summary>
    /// Combines two copies of one hit: the newer copy is kept only when it has a wire value and the
    /// older has none. Flags are unioned, and the first nonzero attacker is kept, trying the chosen
    /// copy, then the older, then the newer.
    /// </summary>
    static void Merge(Entry have, in HitEvent e)
    {
        var old = have.Ev;
        bool takeNew = old.Wire < 0 && !(e.Wire < 0);
        ushort flags = (ushort)(old.Flags | e.Flags);
        var pick = takeNew ? e : old;
        have.Ev = pick with
        {
            Flags = flags,
            Attacker = pick.Attacker != 0 ? pick.Attacker : old.Attacker != 0 ? old.Attacker : e.Attacker,
        };
    }

    /// <summary>
    /// Starts a fight for a mob. If a reading newer than FightTtl exists, its order and hit points
    /// become the fight's applied position, so the first hit can chain from it.
    /// </summary>
    Fight NewFight(Zone z, ushort mob, Obj o, DateTimeOffset now)
    {
        var f = new Fight { Mob = mob, Start = now, LastActivity = now, MaxHp = o.MaxHp };
        z.MobIds.TryGetValue(mob, out f.MobId);
        if (o.Point is { } point && now - o.PointAt < FightTtl)
        {
            f.Final.PrevU = point.U;
            f.Final.PrevHp = point.Hp;
            if (point.Hp > 0)
                f.Final.LastAlive = point.Hp;
            f.LastHp = point.Hp;
        }
        if (f.Final.LastAlive == null && o.Alive is { } alive && now - o.AliveAt < FightTtl)
            f.Final.LastAlive = alive.Hp;
        // At the cap, one ended fight is dropped first, and a live one only when Previous is
        // empty.
        if (z.Fights.Count + z.Previous.Count >= MaxFightsPerZone)
            DropOldest(z);
        z.Fights[mob] = f;
        return f;
    }

    /// <summary>
    /// Handles hits and heals on a player. No pending queue is used: each order is counted once in
    /// Counted, damage goes as Taken into the attacking mob's fight, and heals go to every live
    /// fight the player is in.
    /// </summary>
    void OnPlayerHit(Zone z, in HitEvent e, DateTimeOffset now)
    {
        var obj = z.ObjOf(e.Defender);
        long u = obj.Unwrap(e.Order);
        bool first = obj.FirstTime(u);
        // Hit points before this line are known only when the stored reading is for the directly
        // preceding order.
        uint? before = obj.Point is { } p && p.U == u - 1 ? p.Hp : null;
        if (obj.Point == null || u >= obj.Point.Value.U)
        {
            obj.Point = (u, e.Rest);
            obj.PointAt = now;
        }

        // A repeated order adds nothing, except when the first copy counted zero and this copy
        // carries a positive wire value and an attacker; then that wire value is credited once and
        // recorded.
        if (!first)
        {
            if (obj.Counted.TryGetValue(u, out var counted) && counted.Amount == 0 && e.Wire > 0 && e.Attacker != 0)
            {
                obj.Counted[u] = (counted.Mob, (ulong)e.Wire, counted.Heal);
                Credit(z, in e, counted.Heal, (ulong)e.Wire, now, counted.Mob);
            }
            return;
        }

        if (e.Heal)
        {
            // Example: reading 800 at the preceding order and Rest 1000 gives 200 when no wire
            // value came; a wire value of 150 is used as is.
            ulong amount = e.Wire < 0
                ? (before is { } b && e.Rest > b ? e.Rest - b : 0u)
                : (ulong)e.Wire;
            obj.Counted[u] = (0, amount, true);
            if (e.Attacker != 0)
                Credit(z, in e, true, amount, now, 0);
            return;
        }

        // Damage from an unknown attacker or from another player is not credited to any fight.
        if (e.Attacker == 0 || z.IsPlayer(e.Attacker))
            return;
        // Example: reading 1000 at the preceding order and Rest 700 gives 300 whatever the wire
        // says; without a chained reading the wire value is used, and a missing one counts 0.
        ulong dmg = before is { } hp && hp >= e.Rest
            ? hp - e.Rest
            : e.Wire < 0 ? 0UL : (ulong)e.Wire;
        obj.Counted[u] = (e.Attacker, dmg, false);
        Credit(z, in e, false, dmg, now, e.Attacker);
    }

    /// <summary>
    /// Adds player-side amounts to fights. For heals, fightMob is not used.
    /// </summary>
    void Credit(Zone z, in HitEvent e, bool heal, ulong amount, DateTimeOffset now, ushort fightMob)
    {
        if (heal)
        {
            if (amount == 0)
                return;
            // The healer is credited in each live fight in which the healed player already has a
            // participant entry.
            foreach (var fight in z.Fights.Values)
            {
                if (!fight.Final.Dead && fight.Final.Parts.ContainsKey(e.Defender))
                {
                    var healer = fight.Final.PartOf(e.Attacker);
                    healer.Healed += amount;
                    Tag(z, healer);
                    fight.LastActivity = now;
                }
            }
            return;
        }

        // A mob hitting a player opens its fight if none exists, so damage taken before any player
        // hit is kept.
        if (!z.Fights.TryGetValue(fightMob, out var f))
            f = NewFight(z, fightMob, z.ObjOf(fightMob), now);
        var part = f.Final.PartOf(e.Defender);
        Tag(z, part);
        part.Taken += amount;
        // Deaths are counted once per raw order per fight, so a repeated death line for the same
        // order adds nothing.
        if (e.Rest == 0 && amount > 0 && !f.DeathsCounted.Contains(e.Order))
        {
            f.DeathsCounted.Add(e.Order);
            part.Deaths++;
        }
        f.LastActivity = now;
    }

    /// <summary>
    /// Handles a death notice. All pending lines are flushed first, so a kill hit already queued
    /// ends the fight with its own attacker and damage.
    /// </summary>
    string? OnKilled(Zone z, ushort dead, ushort attacker, DateTimeOffset now)
    {
        if (!z.Fights.TryGetValue(dead, out var f) || f.Final.Dead)
            return null;
        Finalize(z, f, now, true);
        if (!f.Final.Dead)
        {
            // Only the notice marks the fight dead; the kill hit that may follow is still applied
            // through the late-kill case in Apply.
            f.Final.Dead = true;
            f.Final.Killer = attacker;
            f.Final.DeadFromNotice = true;
            f.Note($"N@{(long)(now - f.Start).TotalMilliseconds}");
            f.Final.End = now;
            z.ObjOf(dead).DiedAt = now;
        }
        // When the notice alone ended the fight, no line is returned; the report is made when the
        // kill hit arrives or a snapshot reaches the fight.
        if (!f.Final.DeadFromNotice)
            return EndLine(z, f);
        return null;
    }

    /// <summary>
    /// Applies pending lines in ascending order, stopping at the first one younger than Settle
    /// unless all is set.
    /// </summary>
    void Finalize(Zone z, Fight f, DateTimeOffset now, bool all)
    {
        while (f.Pending.Count > 0)
        {
            var first = f.Pending.First();
            if (!all && now - first.Value.At < Settle)
                break;
            f.Pending.Remove(first.Key);
            Apply(z, f, f.Final, first.Key, first.Value, false);
        }
    }

    /// <summary>
    /// Turns one pending entry into damage and credits it to the given totals. Snapshot passes a
    /// clone here, so every write to the fight or zone is guarded by real.
    /// </summary>
    void Apply(Zone z, Fight f, Totals t, long u, Entry en, bool outOfOrder)
    {
        // Only the real totals touch the fight and the zone; the snapshot clone commits nothing.
        bool real = t == f.Final;
        // Points only move the chain position and the last-alive value, and only when in order.
        if (en.IsPoint)
        {
            if (!outOfOrder)
            {
                t.PrevU = u;
                t.PrevHp = en.Hp;
                if (real)
                    f.LastHp = en.Hp;
                if (en.Hp > 0)
                    t.LastAlive = en.Hp;
            }
            return;
        }

        var e = en.Ev;
        ushort flags = e.Flags;
        // Chained means the previous applied line is for exactly the preceding order, so the
        // hit-point drop between them is this hit's damage.
        bool chained = !outOfOrder && t.PrevHp.HasValue && t.PrevU == u - 1;
        uint? prevHp = outOfOrder ? null : t.PrevHp;
        // A late kill is the kill hit reaching a fight a notice already ended; it is counted once.
        bool lateKill = e.Rest == 0 && t.Dead && t.DeadFromNotice && !t.KillCounted;
        ulong dmg;

        // After death, further lines add a log entry with zero damage.
        if (t.Dead && !lateKill)
        {
            dmg = 0;
        }
        else if (e.Rest == 0 && t.LastAlive is { } alive)
        {
            dmg = alive;
            if (e.Wire < 0 || e.Wire != alive)
                flags |= FlagDerived;
        }
        else if (e.Rest == 0 && !t.FirstHitDone && f.MaxHp > 0)
        {
            dmg = OneHitKill(z, in e, f.MaxHp, real, ref flags);
        }
        else if (chained && prevHp >= e.Rest)
        {
            dmg = prevHp.Value - e.Rest;
            if (e.Wire < 0)
                flags |= FlagDerived;
            else if (real && !e.Wire32 && dmg > (ulong)e.Wire && ((dmg - (ulong)e.Wire) & 0xFFFF) == 0)
                Learn(z, in e, dmg);
        }
        else if (e.Wire >= 0 && (e.Wire32 || e.Wire == 0))
        {
            dmg = (ulong)e.Wire;
        }
        else if (e.Wire > 0)
        {
            dmg = Recover16(z, in e, prevHp, f.MaxHp, !t.FirstHitDone, ref flags);
        }
        else
        {
            // With no wire value, damage comes from the hit-point drop or, on the first hit, from
            // maximum hit points: e.g. MaxHp 5000 and Rest 4200 give 800; anything else counts 0.
            dmg = prevHp is { } hp && hp >= e.Rest
                ? hp - e.Rest
                : t.FirstHitDone || f.MaxHp < e.Rest ? 0u : f.MaxHp - e.Rest;
            flags |= FlagDerived;
        }

        if (!outOfOrder)
        {
            t.PrevU = u;
            t.PrevHp = e.Rest;
        }
        if (e.Rest > 0 && !outOfOrder)
            t.LastAlive = e.Rest;
        // LastHp follows every applied line, including out-of-order ones.
        if (real)
            f.LastHp = e.Rest;
        t.FirstHitDone = true;
        t.Total += dmg;

        // Damage without an attacker still counts toward the total, under Unattributed.
        if (e.Attacker == 0)
        {
            t.Unattributed += dmg;
        }
        else
        {
            var part = t.PartOf(e.Attacker);
            Tag(z, part);
            part.Dmg += dmg;
            part.Hits++;
            if ((flags & FlagCrit) != 0)
                part.Crits++;
            if ((flags & FlagMiss) != 0)
                part.Misses++;
            if ((flags & FlagDerived) != 0)
                part.Derived++;
            if (dmg > part.MaxHit)
                part.MaxHit = dmg;
            part.First ??= en.At;
            part.Last = en.At;
        }

        // The line that kills records the killer and end time; in the real totals it also sets the
        // handle's death time used for handle reuse.
        if (e.Rest == 0 && (!t.Dead || lateKill))
        {
            t.Dead = true;
            t.Killer = e.Attacker;
            t.End = en.At;
            flags |= FlagKill;
            t.KillCounted = true;
            if (real)
                z.ObjOf(f.Mob).DiedAt = en.At;
        }

        // Only the newest MaxLog entries are kept.
        t.Log.Add(new LogHit(en.At, e.Attacker, e.Skill, dmg, e.Rest, flags, e.Src));
        if (t.Log.Count > MaxLog)
            t.Log.RemoveRange(0, t.Log.Count - MaxLog);
    }

    /// <summary>
    /// Recovers damage from a possibly truncated 16-bit wire value. It accepts a hit-point drop
    /// that exceeds the wire by a multiple of 65536, or any larger drop on a kill. On a first hit
    /// without a reading it tries maximum hit points instead, then a recent learned pairing, and
    /// otherwise uses the wire value.
    /// </summary>
    ulong Recover16(Zone z, in HitEvent e, uint? before, uint maxHp, bool firstHit, ref ushort flags)
    {
        ulong wire = (ulong)e.Wire;
        // Example: 90000 before and Rest 10000 give a drop of 80000; wire 14464 is 65536 less, so
        // 80000 is returned and flagged derived.
        if (before is { } hp && hp >= e.Rest)
        {
            ulong diff = hp - e.Rest;
            if (diff > wire && ((diff - wire) & 0xFFFF) == 0)
            {
                flags |= FlagDerived;
                return diff;
            }
            if (e.Rest == 0 && diff > wire)
            {
                flags |= FlagDerived;
                return diff;
            }
        }
        else if (firstHit && maxHp >= e.Rest)
        {
            ulong diff = maxHp - e.Rest;
            if (diff > wire && ((diff - wire) & 0xFFFF) == 0)
            {
                flags |= FlagDerived;
                return diff;
            }
        }
        // Learned pairings are keyed by attacker and wire value and trusted for LearnedFor, timed
        // by the clock rather than the line's time.
        if (z.Learned.TryGetValue((e.Attacker, (uint)wire), out var learned) && _now() - learned.At < LearnedFor)
        {
            flags |= FlagDerived;
            return learned.Truth;
        }
        return wire;
    }

    /// <summary>
    /// Damage for a kill landing as the first hit. A missing wire value means the full maximum. A
    /// 32-bit value is capped at the maximum. A 16-bit value becomes the largest number not above
    /// the maximum with the same low 16 bits: maxHp 70000 and wire 4464 give 70000, which is
    /// learned, and wire 1000 gives 66536.
    /// </summary>
    ulong OneHitKill(Zone z, in HitEvent e, uint maxHp, bool learn, ref ushort flags)
    {
        if (e.Wire <= 0)
        {
            flags |= FlagDerived;
            return maxHp;
        }
        ulong wire = (ulong)e.Wire;
        if (e.Wire32)
        {
            if (wire > maxHp)
                flags |= FlagDerived;
            return Math.Min(wire, maxHp);
        }
        if (wire > maxHp)
            return wire;
        ulong dmg = maxHp - ((maxHp - wire) & 0xFFFF);
        if (learn && dmg == maxHp && dmg > wire)
            Learn(z, in e, dmg);
        if (dmg != wire)
            flags |= FlagDerived;
        return dmg;
    }

    /// <summary>
    /// Lines without an attacker cannot be looked up later, so they are not learned.
    /// </summary>
    void Learn(Zone z, in HitEvent e, ulong truth)
    {
        if (e.Attacker == 0)
            return;
        z.Learned[(e.Attacker, (uint)e.Wire)] = (truth, _now());
        // Past 512 entries, expired pairings are removed; unexpired ones are all kept.
        if (z.Learned.Count > 512)
        {
            foreach (var key in z.Learned.Where(kv => _now() - kv.Value.At > LearnedFor).Select(kv => kv.Key).ToList())
                z.Learned.Remove(key);
        }
    }

    /// <summary>
    /// Moves a live fight to Previous after applying everything pending; no fight-over line is
    /// produced here.
    /// </summary>
    void Retire(Zone z, ushort mob, DateTimeOffset now)
    {
        if (!z.Fights.Remove(mob, out var f))
            return;
        Finalize(z, f, now, true);
        z.Previous[mob] = f;
    }

    /// <summary>
    /// Builds the fight-over line at most once per fight and only for a dead fight. A FightRecord
    /// is queued only when FightRecorded has a subscriber.
    /// </summary>
    string? EndLine(Zone z, Fight f)
    {
        if (f.Reported || !f.Final.Dead)
            return null;
        f.Reported = true;
        var t = f.Final;

        if (FightRecorded != null)
        {
            foreach (var part in t.Parts.Values)
                Tag(z, part);
            var players = t.Parts.Values
                .Where(p => p.Hits > 0 || p.Taken > 0 || p.Healed != 0)
                .OrderByDescending(p => p.Dmg)
                .Select(p => new FightPlayer(p.Name ?? Array.Empty<byte>(), p.Cls, p.Dmg, p.Hits, p.Healed, p.Taken))
                .ToList();
            // The killer's name comes from its participant entry, then from the zone's known
            // names; an empty result is recorded as null.
            byte[]? killer = t.Parts.TryGetValue(t.Killer, out var killerPart) && killerPart.Name is { Length: > 0 } name
                ? name
                : z.NameOf(t.Killer);
            _records.Enqueue(new FightRecord(z.Name, f.MobId, f.Start, t.End ?? f.LastActivity, t.Total, f.MaxHp,
                t.Unattributed, players, killer is { Length: > 0 } ? killer : null));
        }

        var line = string.Create(CultureInfo.InvariantCulture,
            $"battle: fight over zone={z.Name} mob={f.Mob} id={f.MobId} total={t.Total} maxhp={f.MaxHp} " +
            $"unattributed={t.Unattributed} players={t.Parts.Values.Count(p => p.Hits != 0)} killer={t.Killer} " +
            $"secs={(int)((t.End ?? f.LastActivity) - f.Start).TotalSeconds} kill_order={f.KillRawOrder} last_order={f.LastRawOrder}");
        // The line ends with no_kill_hit when no kill line was seen, then the fight's last trail
        // notes.
        return line + (f.KillU == null ? " no_kill_hit" : "") + " seq=" + string.Join(",", f.Trail);
    }

    /// <summary>
    /// Runs at most once per ten seconds per zone, and only from hits. Fights idle longer than
    /// FightTtl are dropped without being reported.
    /// </summary>
    void Prune(Zone z, DateTimeOffset now)
    {
        if (now - z.LastPrune < TimeSpan.FromSeconds(10))
            return;
        z.LastPrune = now;
        foreach (var mob in z.Fights.Where(kv => now - kv.Value.LastActivity > FightTtl).Select(kv => kv.Key).ToList())
            z.Fights.Remove(mob);
        foreach (var mob in z.Previous.Where(kv => now - kv.Value.LastActivity > FightTtl).Select(kv => kv.Key).ToList())
            z.Previous.Remove(mob);
    }

    /// <summary>
    /// Keeps the per-zone bound by removing the least recently active ended fight, or the least
    /// recently active live one when none has ended.
    /// </summary>
    static void DropOldest(Zone z)
    {
        ushort? oldest = z.Previous
            .OrderBy(kv => kv.Value.LastActivity)
            .Select(kv => (ushort?)kv.Key)
            .FirstOrDefault();
        if (oldest is { } previous)
        {
            z.Previous.Remove(previous);
            return;
        }
        ushort? oldestLive = z.Fights
            .OrderBy(kv => kv.Value.LastActivity)
            .Select(kv => (ushort?)kv.Key)
            .FirstOrDefault();
        if (oldestLive is { } live)
            z.Fights.Remove(live);
    }

    /// <summary>
    /// The ledger of one mob as text, looked up first in the zones where the
    /// caller's own handle is connected, then in the other zones of its address.
    /// </summary>
    public string? Snapshot(string address, ushort myHandle, ushort mob, bool preferDead)
    {
        // The zone list is copied under the map lock so each zone can be locked on its own without
        // holding both.
        List<Zone> zones;
        lock (_zones)
            zones = _zones.Values.ToList();

        var mine = new List<Zone>();
        var others = new List<Zone>();
        foreach (var z in zones)
        {
            lock (z.Lock)
            {
                foreach (var c in z.Conns)
                {
                    // Only zones with a connection from the same normalised address are searched.
                    if (c.Address != Plain(address))
                        continue;
                    // Zones where one of this address's connections owns myHandle are searched
                    // first; a zero handle matches none.
                    if (myHandle != 0 && c.MyHandle == myHandle)
                    {
                        if (!mine.Contains(z))
                            mine.Add(z);
                    }
                    else if (!others.Contains(z))
                    {
                        others.Add(z);
                    }
                }
            }
        }

        foreach (var z in mine.Concat(others))
        {
            var text = SnapshotIn(z, mob, preferDead, out var ended);
            // Settled lines the snapshot applied may have ended the fight: it is reported here,
            // off the lock, once, as a hit or a notice would have.
            if (ended != null)
                FightEnded?.Invoke(ended);
            DrainRecords();
            if (text != null)
                return text;
        }
        return null;
    }

    /// <summary>
    /// Renders one fight as X, G and L lines under the zone lock. Settled lines are applied to the
    /// real fight first; lines still settling are applied only to a copy, so the text is current
    /// without committing early.
    /// </summary>
    string? SnapshotIn(Zone z, ushort mob, bool preferDead, out string? ended)
    {
        ended = null;
        var now = _now();
        long Ago(DateTimeOffset at) => Math.Max(0, (long)(now - at).TotalMilliseconds);

        lock (z.Lock)
        {
            z.Fights.TryGetValue(mob, out var live);
            z.Previous.TryGetValue(mob, out var previous);
            if (live != null)
            {
                Finalize(z, live, now, false);
                ended = EndLine(z, live);
            }
            var f = live;
            // A dead earlier fight is shown instead of a live one that is not dead only when
            // preferDead is set; otherwise the live fight wins and Previous is the fallback.
            if (preferDead && (live == null || !live.Final.Dead) && previous != null && previous.Final.Dead)
                f = previous;
            f ??= previous;
            if (f == null)
                return null;

            var t = f.Final.Clone();
            foreach (var pending in f.Pending)
                Apply(z, f, t, pending.Key, pending.Value, false);

            var sb = new StringBuilder();
            // Header fields: dead flag, killer, milliseconds since start, milliseconds since end
            // (0 if none), total, unattributed, remaining hit points (0 once dead), maximum hit
            // points and mob id.
            sb.Append(CultureInfo.InvariantCulture,
                $"X {(t.Dead ? 1 : 0)} {t.Killer} {Ago(f.Start)} {(t.End is { } end ? Ago(end) : 0)} {t.Total} {t.Unattributed} {(t.Dead ? 0 : t.PrevHp ?? f.LastHp)} {f.MaxHp} {f.MobId}\n");

            // Names, guilds and classes found now are written into the real participants as well,
            // not only into the copy.
            foreach (var part in f.Final.Parts.Values)
                Tag(z, part);
            foreach (var part in t.Parts.Values
                         .Where(p => p.Hits > 0 || p.Taken > 0 || p.Healed != 0)
                         .OrderByDescending(p => p.Dmg))
            {
                Tag(z, part);
                var name = part.Name;
                // Per participant: handle, name as lowercase hex or a dash, guild, class, damage,
                // hits, crits, misses, biggest hit, derived count, taken, healed, deaths, then
                // milliseconds since first and last hit, -1 when none.
                sb.Append(CultureInfo.InvariantCulture,
                    $"G {part.Handle} {(name is { Length: > 0 } ? Convert.ToHexString(name).ToLowerInvariant() : "-")} {part.Guild} {part.Cls} {part.Dmg} {part.Hits} {part.Crits} {part.Misses} {part.MaxHit} {part.Derived} {part.Taken} {part.Healed} {part.Deaths} {(part.First is { } first ? Ago(first) : -1)} {(part.Last is { } last ? Ago(last) : -1)}\n");
            }

            foreach (var hit in t.Log)
            {
                sb.Append(CultureInfo.InvariantCulture,
                    $"L {Ago(hit.At)} {hit.Attacker} {hit.Skill} {hit.Dmg} {hit.Rest} {hit.Flags} {hit.Src}\n");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Fills a participant's name, guild and class from what the zone knows, only where they are
    /// still empty or zero.
    /// </summary>
    static void Tag(Zone z, Part p)
    {
        if (p.Name == null)
        {
            var name = z.NameOf(p.Handle);
            if (name is { Length: > 0 })
                p.Name = name;
        }
        if (z.Players.TryGetValue(p.Handle, out var who))
        {
            if (p.Guild == 0)
                p.Guild = who.Guild;
            if (p.Cls == 0)
                p.Cls = who.Cls;
        }
    }

    /// <summary>One line per zone with its connection, player, mob and fight counts.</summary>
    public string Status()
    {
        // Like Snapshot, the zone list is copied first and each zone read under its own lock.
        List<Zone> zones;
        lock (_zones)
            zones = _zones.Values.ToList();

        var sb = new StringBuilder();
        foreach (var z in zones)
        {
            lock (z.Lock)
            {
                sb.Append(CultureInfo.InvariantCulture,
                    $"Z {z.Name} conns={z.Conns.Count} own={z.Conns.Count(c => c.MyHandle != 0)} named={z.Conns.Count(c => c.MyName is { Length: > 0 })} " +
                    $"players={z.Players.Count} mobs={z.MobIds.Count} fights={z.Fights.Count} previous={z.Previous.Count}\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>Reads back the text written by <see cref="Snapshot"/>.</summary>
    public static SnapshotFight? Parse(string text)
    {
        // Accepts only text starting with an X header of exactly ten fields. G lines need sixteen
        // fields, and any other line is skipped; the two age fields of G lines and all L lines are
        // not read back.
        if (string.IsNullOrEmpty(text) || !text.StartsWith("X ", StringComparison.Ordinal))
            return null;
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var head = lines[0].Split(' ');
        if (head.Length != 10)
            return null;

        var inv = CultureInfo.InvariantCulture;
        var players = new List<SnapshotPlayer>();
        foreach (var line in lines.Skip(1))
        {
            var f = line.Split(' ');
            if (f[0] != "G" || f.Length != 16)
                continue;
            players.Add(new SnapshotPlayer(
                ushort.Parse(f[1], inv),
                f[2] == "-" ? null : f[2],
                uint.Parse(f[3], inv),
                byte.Parse(f[4], inv),
                ulong.Parse(f[5], inv),
                uint.Parse(f[6], inv),
                uint.Parse(f[7], inv),
                uint.Parse(f[8], inv),
                ulong.Parse(f[9], inv),
                uint.Parse(f[10], inv),
                ulong.Parse(f[11], inv),
                ulong.Parse(f[12], inv),
                uint.Parse(f[13], inv)));
        }

        return new SnapshotFight(
            head[1] == "1",
            ushort.Parse(head[2], inv),
            long.Parse(head[3], inv),
            long.Parse(head[4], inv),
            ulong.Parse(head[5], inv),
            ulong.Parse(head[6], inv),
            uint.Parse(head[7], inv),
            uint.Parse(head[8], inv),
            ushort.Parse(head[9], inv),
            players,
            text);
    }

    /// <summary>
    /// What the zone knows about a player handle.
    /// </summary>
    internal sealed class Who
    {
        public uint Guild;
        public byte Cls;
        public byte[] Name = Array.Empty<byte>();
    }

    /// <summary>
    /// Per-handle order and hit-point history that outlives individual fights until Reset. It holds
    /// the unwrap position, the newest reading and newest nonzero reading, the bounded set of seen
    /// orders, and the amounts counted for player hits.
    /// </summary>
    internal sealed class Obj
    {
        public bool Has;
        public long Last;
        public (long U, uint Hp)? Point;
        public DateTimeOffset PointAt;
        public (long U, uint Hp)? Alive;
        public DateTimeOffset AliveAt;
        public uint MaxHp;
        public DateTimeOffset? DiedAt;
        public readonly HashSet<long> Seen = new();
        public readonly Queue<long> SeenOrder = new();
        public readonly Dictionary<long, (ushort Mob, ulong Amount, bool Heal)> Counted = new();

        /// <summary>
        /// Unwraps a 16-bit order into a running count by taking the signed 16-bit distance from
        /// the highest order so far. For example, Last 65530 and order 5 give 65541; Last 100 and
        /// order 90 give 90, and Last stays 100.
        /// </summary>
        public long Unwrap(ushort order)
        {
            if (!Has)
            {
                Has = true;
                Last = order;
                return order;
            }
            long u = Last + (short)(order - (ushort)Last);
            if (u > Last)
                Last = u;
            return u;
        }

        /// <summary>
        /// Returns false for a repeat. Only the newest MaxSeen orders are remembered, and a
        /// forgotten order loses its counted amount too.
        /// </summary>
        public bool FirstTime(long u)
        {
            if (!Seen.Add(u))
                return false;
            SeenOrder.Enqueue(u);
            if (SeenOrder.Count > MaxSeen)
            {
                long old = SeenOrder.Dequeue();
                Seen.Remove(old);
                Counted.Remove(old);
            }
            return true;
        }

        /// <summary>
        /// MaxHp is kept across a reset.
        /// </summary>
        public void Reset()
        {
            Has = false;
            Last = 0;
            Seen.Clear();
            SeenOrder.Clear();
            Counted.Clear();
            Point = null;
            Alive = null;
            DiedAt = null;
        }
    }

    /// <summary>
    /// One handle's standing in a fight: damage dealt, taken and healed, and the hit counters.
    /// </summary>
    internal sealed class Part
    {
        public ushort Handle;
        public byte[]? Name;
        public uint Guild;
        public byte Cls;
        public ulong Dmg;
        public ulong Taken;
        public ulong Healed;
        public ulong MaxHit;
        public uint Hits;
        public uint Crits;
        public uint Misses;
        public uint Derived;
        public uint Deaths;
        public DateTimeOffset? First;
        public DateTimeOffset? Last;

        /// <summary>
        /// A shallow copy; the name array is shared with the original.
        /// </summary>
        public Part Clone() => (Part)MemberwiseClone();
    }

    /// <summary>
    /// A pending line: a hit, or a hit-point reading when IsPoint is set.
    /// </summary>
    internal sealed class Entry
    {
        public bool IsPoint;
        public HitEvent Ev;
        public uint Hp;
        public DateTimeOffset At;
    }

    internal readonly record struct LogHit(
        DateTimeOffset At, ushort Attacker, ushort Skill, ulong Dmg, uint Rest, ushort Flags, byte Src);

    /// <summary>
    /// A fight's running totals. PrevU and PrevHp mark the last in-order line applied,
    /// long.MinValue meaning none yet.
    /// </summary>
    internal sealed class Totals
    {
        public ulong Total;
        public ulong Unattributed;
        public bool Dead;
        public ushort Killer;
        public DateTimeOffset? End;
        public long PrevU = long.MinValue;
        public uint? PrevHp;
        public bool FirstHitDone;
        public bool DeadFromNotice;
        public bool KillCounted;
        public uint? LastAlive;
        public readonly Dictionary<ushort, Part> Parts = new();
        public readonly List<LogHit> Log = new();

        /// <summary>
        /// Copies the totals and participants so Snapshot can apply pending lines without touching
        /// the real fight.
        /// </summary>
        public Totals Clone()
        {
            var copy = new Totals
            {
                Total = Total,
                Unattributed = Unattributed,
                Dead = Dead,
                Killer = Killer,
                End = End,
                PrevU = PrevU,
                PrevHp = PrevHp,
                FirstHitDone = FirstHitDone,
                DeadFromNotice = DeadFromNotice,
                KillCounted = KillCounted,
                LastAlive = LastAlive,
            };
            foreach (var kv in Parts)
                copy.Parts[kv.Key] = kv.Value.Clone();
            copy.Log.AddRange(Log);
            return copy;
        }

        /// <summary>
        /// Once MaxParticipants handles are listed, a new handle gets an entry that is not stored,
        /// so its damage still reaches Total but appears under no participant and not under
        /// Unattributed.
        /// </summary>
        public Part PartOf(ushort h)
        {
            if (!Parts.TryGetValue(h, out var part))
            {
                part = new Part { Handle = h };
                if (Parts.Count < MaxParticipants)
                    Parts[h] = part;
            }
            return part;
        }
    }

    /// <summary>
    /// One mob's fight: when it started and was last active, its hit points, the held-back lines,
    /// and the applied totals.
    /// </summary>
    internal sealed class Fight
    {
        public ushort Mob;
        public ushort MobId;
        public DateTimeOffset Start;
        public DateTimeOffset LastActivity;
        public uint MaxHp;
        public uint LastHp;
        public bool Reported;
        /// <summary>
        /// Unwrapped order the kill entry is placed at, and null while no kill line has come.
        /// </summary>
        public long? KillU;
        public ushort KillRawOrder;
        public ushort LastRawOrder;
        public readonly SortedDictionary<long, Entry> Pending = new();
        public readonly Totals Final = new();
        public readonly HashSet<ushort> DeathsCounted = new();
        public readonly Queue<string> Trail = new();

        /// <summary>
        /// Keeps only the eight newest notes for the fight-over line.
        /// </summary>
        public void Note(string what)
        {
            Trail.Enqueue(what);
            while (Trail.Count > 8)
                Trail.Dequeue();
        }
    }

    /// <summary>
    /// State shared by every connection feeding one zone, all guarded by Lock.
    /// </summary>
    internal sealed class Zone
    {
        public readonly string Name;
        public DateTimeOffset LastPrune;
        public readonly object Lock = new();
        public readonly Dictionary<ushort, Who> Players = new();
        public readonly Dictionary<ushort, ushort> MobIds = new();
        public readonly Dictionary<ushort, Obj> Objects = new();
        public readonly Dictionary<ushort, Fight> Fights = new();
        public readonly Dictionary<ushort, Fight> Previous = new();
        public readonly HashSet<Connection> Conns = new();
        /// <summary>
        /// Damage pairings learned per attacker and 16-bit wire value, each with the time it was
        /// learned.
        /// </summary>
        public readonly Dictionary<(ushort Attacker, uint Wire), (ulong Truth, DateTimeOffset At)> Learned = new();

        public Zone(string name) => Name = name;

        public Obj ObjOf(ushort h)
        {
            if (!Objects.TryGetValue(h, out var obj))
                Objects[h] = obj = new Obj();
            return obj;
        }

        /// <summary>
        /// A handle counts as a player when it is listed as one or is the own handle of any
        /// connection in the zone.
        /// </summary>
        public bool IsPlayer(ushort h)
        {
            if (Players.ContainsKey(h))
                return true;
            foreach (var c in Conns)
                if (c.MyHandle == h)
                    return true;
            return false;
        }

        /// <summary>
        /// A listed player's name comes first, then the name a connection has set for its own
        /// handle.
        /// </summary>
        public byte[]? NameOf(ushort h)
        {
            if (Players.TryGetValue(h, out var who) && who.Name.Length != 0)
                return who.Name;
            foreach (var c in Conns)
            {
                if (c.MyHandle == h && c.MyName is { Length: > 0 } name)
                    return name;
            }
            return null;
        }
    }

    /// <summary>One client's feed into a zone's ledger.</summary>
    public sealed class Connection : IZoneSink, IDisposable
    {
        /// <summary>
        /// Every member takes the zone lock before touching the ledger's zone data, and the Hit and
        /// Killed callbacks run after the lock is released.
        /// </summary>
        readonly BattleLedger _ledger;
        readonly Zone _zone;

        public string Address { get; }
        public ushort MyHandle { get; private set; }
        public byte[]? MyName { get; private set; }
        public string ZoneName => _zone.Name;

        internal Connection(BattleLedger ledger, Zone zone, string address)
        {
            _ledger = ledger;
            _zone = zone;
            Address = address;
        }

        /// <summary>
        /// Only removes the connection from its zone; fights and players it reported stay.
        /// </summary>
        public void Dispose()
        {
            lock (_zone.Lock)
                _zone.Conns.Remove(this);
        }

        public void OwnName(ReadOnlySpan<byte> name)
        {
            lock (_zone.Lock)
            {
                MyName = TrimName(name);
                Remember();
            }
        }

        public void OwnHandle(ushort handle)
        {
            lock (_zone.Lock)
            {
                MyHandle = handle;
                Remember();
            }
        }

        /// <summary>
        /// Both the own handle and the name must be known before the handle is listed as a player
        /// and no longer as a mob.
        /// </summary>
        void Remember()
        {
            if (MyHandle == 0 || MyName is not { Length: > 0 })
                return;
            if (_zone.Players.TryGetValue(MyHandle, out var who))
                who.Name = MyName;
            else
                _zone.Players[MyHandle] = new Who { Name = MyName };
            _zone.MobIds.Remove(MyHandle);
        }

        /// <summary>
        /// A player announcement replaces anything known about the handle and drops any mob id it
        /// had.
        /// </summary>
        public void Player(ushort handle, ReadOnlySpan<byte> name, byte cls, uint guild)
        {
            lock (_zone.Lock)
            {
                _zone.Players[handle] = new Who { Name = TrimName(name), Cls = cls, Guild = guild };
                _zone.MobIds.Remove(handle);
            }
        }

        /// <summary>
        /// A new mob id on a handle means a different mob, so its fight is retired and its order
        /// history reset before the id is stored.
        /// </summary>
        public void Mob(ushort handle, ushort mobId)
        {
            lock (_zone.Lock)
            {
                _zone.Players.Remove(handle);
                if (_zone.MobIds.TryGetValue(handle, out var known) && known != mobId)
                {
                    _ledger.Retire(_zone, handle, _ledger._now());
                    _zone.ObjOf(handle).Reset();
                }
                _zone.MobIds[handle] = mobId;
                // A fight opened before its mob id was known takes the id now.
                if (_zone.Fights.TryGetValue(handle, out var fight) && fight.MobId == 0)
                    fight.MobId = mobId;
            }
        }

        public void TargetInfo(ushort handle, uint hp, uint maxHp, ushort order)
        {
            lock (_zone.Lock)
                _ledger.OnPoint(_zone, handle, hp, maxHp, order, _ledger._now());
        }

        /// <summary>
        /// The ledger runs under the zone lock; FightEnded and the record drain run after it, so
        /// subscribers may call back into the ledger.
        /// </summary>
        public void Hit(in HitEvent e)
        {
            string? line;
            lock (_zone.Lock)
                line = _ledger.OnHit(_zone, e, _ledger._now());
            if (line != null)
                _ledger.FightEnded?.Invoke(line);
            _ledger.DrainRecords();
        }

        /// <summary>
        /// Same pattern as Hit, for death notices.
        /// </summary>
        public void Killed(ushort dead, ushort attacker)
        {
            string? line;
            lock (_zone.Lock)
                line = _ledger.OnKilled(_zone, dead, attacker, _ledger._now());
            if (line != null)
                _ledger.FightEnded?.Invoke(line);
            _ledger.DrainRecords();
        }

        void IZoneSink.Hit(in HitEvent e) => Hit(in e);
    }

    /// <summary>
    /// One G line as read back by Parse; the name stays lowercase hex.
    /// </summary>
    public sealed record SnapshotPlayer(
        ushort Handle,
        string? NameHex,
        uint Guild,
        byte Cls,
        ulong Dmg,
        uint Hits,
        uint Crits,
        uint Misses,
        ulong MaxHit,
        uint Derived,
        ulong Taken,
        ulong Healed,
        uint Deaths);

    /// <summary>
    /// The X header and G lines of a snapshot, with the full text kept alongside.
    /// </summary>
    public sealed record SnapshotFight(
        bool Dead,
        ushort Killer,
        long AgeMs,
        long EndAgoMs,
        ulong Total,
        ulong Unattributed,
        uint Hp,
        uint MaxHp,
        ushort MobId,
        IReadOnlyList<SnapshotPlayer> Players,
        string Text);
}
