namespace Mirage.Core.Battle;

/// <summary>
/// Dedicated group-battle standings.
///
/// Participants report their fight aggregates. Reports are kept per fight and
/// per sender. They are merged into player rows, from the reports within four
/// fifths of the fullest one by lower median, and into teams, from the parties
/// the reports name.
/// </summary>
public sealed class BattleLive
{
    public const int MaxPlayers = 24;
    public const int MaxParty = 8;
    public const int MaxNameHex = 40;
    public const int MaxFights = 500;
    public const int MaxArchived = 3;
    public const ulong MaxElapsedMs = 21_600_000;
    public const ulong MaxNumber = 12_884_901_885;
    // Fights are keyed by the mob's identity together with the mob.
    private readonly Dictionary<(ushort MobId, ushort Mob), Fight> _fights = [];
    private readonly object _lock = new();

    /// <summary>How quickly a silent routine fight is forgotten.</summary>
    public static readonly TimeSpan FightTtl = TimeSpan.FromSeconds(60);

    /// <summary>How quickly a silent grade-1 fight is forgotten.</summary>
    public static readonly TimeSpan ChiefTtl = TimeSpan.FromMinutes(3);

    /// <summary>How quickly a silent boss fight (grade 2) is forgotten.</summary>
    public static readonly TimeSpan BossTtl = TimeSpan.FromMinutes(10);

    /// <summary>A fresh high-health recapture is the next encounter, not overlap.</summary>
    public static readonly TimeSpan DeadHandover = TimeSpan.FromSeconds(3);

    private sealed class Fight
    {
        // Keyed by the sender's name; archived earlier spans use "name#n".
        public readonly Dictionary<string, (Report Report, DateTimeOffset At)> Reports =
            new(StringComparer.Ordinal);
        public DateTimeOffset Last;
        // When the mob was first reported dead.
        public DateTimeOffset? DeadAt;
        // The highest grade reported for the fight; it selects the TTL.
        public byte Grade;
        /// <summary>
        /// The TTL follows the highest grade reported so far, so a boss fight outlives routine
        /// ones.
        /// </summary>
        public TimeSpan Ttl => Grade switch
        {
            >= 2 => BossTtl,
            1 => ChiefTtl,
            _ => FightTtl,
        };
        // The full fight: the highest observed total of any report.
        public ulong Full => Reports.Count == 0
            ? 0
            : Reports.Values.Max(v => v.Report.Observed);
    }

    public int FightCount { get { lock (_lock) return _fights.Count; } }

    /// <summary>
    /// Stores a participant's aggregate report and merges the standings of
    /// the fight from every report it holds.
    ///
    /// <paramref name="ledger"/> is the spell-by-spell record of the same
    /// fight: when it is present it supplies the players, the total and the
    /// elapsed time. A fight without one keeps the merged report totals.
    /// </summary>
    public Standings Submit(Report r, DateTimeOffset now, BattleLedger.SnapshotFight? ledger = null)
    {
        lock (_lock)
        {
            // Expired fights are reaped before the lookup, so a report after a long silence starts
            // fresh instead of reviving stale reports.
            foreach (var key in _fights.Where(kv => now - kv.Value.Last > kv.Value.Ttl)
                                       .Select(kv => kv.Key).ToList())
                _fights.Remove(key);

            var mobKey = (r.MobId, r.Mob);
            // A recapture of the same mob that starts its next encounter is a
            // NEW fight even though the mob identity is unchanged.
            if (_fights.TryGetValue(mobKey, out var corpse) && IsNextMonster(corpse, r, now))
                _fights.Remove(mobKey);
            if (!_fights.TryGetValue(mobKey, out var f))
            {
                // Remove only when adding a NEW fight would exceed the cap; the
                // reap above already drops expired fights.
                if (_fights.Count >= MaxFights)
                    _fights.Remove(_fights.MinBy(kv => kv.Value.Last).Key);
                f = new();
                _fights[mobKey] = f;
            }
            // A report that fell well below the sender's previous one starts a
            // new span; the previous one is kept in the archive.
            if (f.Reports.TryGetValue(r.Me, out var mine)
                && r.Observed * 10 < mine.Report.Observed * 9)
                Archive(f, r.Me, mine);
            // The report replaces the sender's current entry and is stamped with the server time,
            // not a client time.
            f.Reports[r.Me] = (r, now);
            f.Last = now;
            // The grade only rises; the first dead report fixes the death time.
            f.Grade = Math.Max(f.Grade, r.Grade);
            if (r.Dead) f.DeadAt ??= now;

            // Archived spans take part in the merge alongside each sender's current report.
            var reports = f.Reports.Values.Select(v => v.Report).ToList();
            return ledger is null ? Merge(reports) : MergeWithLedger(reports, ledger);
        }
    }

    /// <summary>Whether an alive report begins the next encounter: after a
    /// death, once the handover window has passed or when its observed total is
    /// less than half the fight's; without a death, only with such a total and
    /// an HP well above the lowest one reported.</summary>
    private static bool IsNextMonster(Fight f, Report r, DateTimeOffset now)
    {
        // A dead report always belongs to the current fight, so late death reports never open a
        // new one.
        if (r.Dead) return false;
        var full = f.Full;
        // Material progress means less than half the fight's fullest total: with full 1000, an
        // observed total of 499 qualifies and 500 does not.
        var materialProgress = r.Observed * 2 < full;
        if (f.DeadAt is { } deadAt)
            return now - deadAt >= DeadHandover || materialProgress;

        // Without a death, both HP figures must be known, or nothing can be compared.
        if (!materialProgress || r.MaxHp == 0 || r.Hp == 0)
            return false;

        // No death was seen: the recapture must stand more than half the
        // maximum HP above the lowest HP any report holds.
        var lowestObservedHp = f.Reports.Values
            .Where(v => v.Report.Hp != 0)
            .Select(v => v.Report.Hp)
            .DefaultIfEmpty(0UL)
            .Min();
        // Example: the lowest stored HP is 400 and MaxHp is 1000, so the recapture needs HP above
        // 900. Stored reports with HP 0 are ignored, and if every stored HP is 0 the fight is
        // never split here.
        return lowestObservedHp > 0 && r.Hp > lowestObservedHp + r.MaxHp / 2;
    }

    private static void Archive(Fight f, string me,
        (BattleLive.Report Report, DateTimeOffset At) prev)
    {
        // Never past the cap: a free slot takes the report, otherwise the
        // smallest archived one is the candidate for replacement.
        string? free = null;
        for (var i = 1; i <= MaxArchived; i++)
        {
            var k = me + "#" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Slots are tried as name#1 to name#3 in order, and the first empty one takes the
            // report.
            if (!f.Reports.TryGetValue(k, out var e)) { f.Reports[k] = prev; return; }
            // This tracks the archived slot with the smallest total, which is the replacement
            // candidate once all three are taken.
            if (free is null || e.Report.Observed < f.Reports[free].Report.Observed) free = k;
        }
        // Full: the lesser of the three gives way to the greater.
        if (f.Reports[free!].Report.Observed < prev.Report.Observed) f.Reports[free!] = prev;
    }

    public static Standings Merge(IReadOnlyList<Report> reports)
    {
        // Reports within four fifths of the fullest one count as complete.
        var full = reports.Count == 0 ? 0 : reports.Max(x => x.Observed);
        // Multiplying instead of dividing avoids rounding: with full 1000 a report needs 800 or
        // more, and 799 drops out. Observed is capped at MaxNumber by Parse, so times five still
        // fits in a ulong. With no reports, full is 0 and every report qualifies.
        var complete = reports.Where(x => x.Observed * 5 >= full * 4).ToList();
        var names = reports.SelectMany(x => x.Players.Select(p => p.Name))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var merged = new Dictionary<string, Player>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var candidates = complete
                .Select(x => x.Players.FirstOrDefault(p => p.Name == name))
                .Where(p => p is not null)
                .Cast<Player>()
                .ToList();

            // A player no complete report holds takes the row with the most
            // damage from any report.
            if (candidates.Count == 0)
                candidates = reports.Select(x => x.Players.FirstOrDefault(p => p.Name == name))
                    .Where(p => p is not null)
                    .Cast<Player>()
                    .OrderByDescending(p => p.Damage)
                    .Take(1)
                    .ToList();

            // The guild comes from the first candidate; every numeric field is its own lower
            // median, so a row can mix values from different reports.
            merged[name] = new Player(
                name,
                candidates[0].Guild,
                LowerMedian(candidates.Select(p => p.Damage)),
                LowerMedian(candidates.Select(p => p.Taken)),
                LowerMedian(candidates.Select(p => p.Healed)),
                (uint)LowerMedian(candidates.Select(p => (ulong)p.Deaths)),
                (uint)LowerMedian(candidates.Select(p => (ulong)p.Hits)),
                (uint)LowerMedian(candidates.Select(p => (ulong)p.Crits)),
                LowerMedian(candidates.Select(p => p.MaxHit)));
        }

        // Without a ledger, elapsed is the longest time any report gives.
        var elapsed = reports.Count == 0 ? 0 : reports.Max(x => x.ElapsedMs);

        return Build(reports, merged, Sum(merged.Values, p => p.Damage), elapsed, null);
    }

    /// <summary>
    /// Standings seeded by a client's spell ledger. The player rows, the total
    /// and the elapsed time come from the ledger; the reports supply the teams
    /// and the reporter count.
    /// </summary>
    public static Standings MergeWithLedger(IReadOnlyList<Report> reports, BattleLedger.SnapshotFight fight)
    {
        var merged = new Dictionary<string, Player>(StringComparer.Ordinal);
        foreach (var p in fight.Players)
        {
            var name = p.NameHex;
            // Invalid names are skipped, and for duplicates the first row wins, so the ledger
            // cannot add rows Parse would reject.
            if (name is null || !IsName(name) || merged.ContainsKey(name)) continue;
            merged[name] = new Player(name, p.Guild, p.Dmg, p.Taken, p.Healed, p.Deaths,
                p.Hits, p.Crits, p.MaxHit);
        }
        // A dead fight's elapsed time ends at the death (age minus time since the end), and a
        // negative result is clamped to 0.
        var elapsed = (ulong)Math.Max(0, fight.Dead ? fight.AgeMs - fight.EndAgoMs : fight.AgeMs);
        return Build(reports, merged, fight.Total, elapsed, fight.Text);
    }

    private static Standings Build(IReadOnlyList<Report> reports, Dictionary<string, Player> merged,
        ulong total, ulong elapsed, string? ledgerText)
    {
        // The canonical group label is exactly "my observed party + me". Merge
        // all reports whose labels intersect into the superset rather than
        // keeping both the expanded row and the former smaller one.
        // A report with an empty party forms no team.
        var reported = reports
            .Where(x => x.Party.Count > 0)
            .Select(x => (
                Label: x.Party.Contains(x.Me) ? x.Party.ToList() : x.Party.Append(x.Me).ToList(),
                x.Me))
            .ToList();
        var teamSets = new List<(List<string> Canonical, HashSet<string> Authors)>();
        foreach (var item in reported)
        {
            // Every existing set sharing a name with this label is absorbed, so one label can join
            // several earlier teams into one.
            var overlapping = teamSets
                .Where(g => g.Canonical.Intersect(item.Label).Any())
                .ToList();
            var labels = new List<string>();
            var authors = new HashSet<string>(StringComparer.Ordinal) { item.Me };
            foreach (var g in overlapping)
            {
                labels.AddRange(g.Canonical);
                authors.UnionWith(g.Authors);
                teamSets.Remove(g);
            }
            // The absorbed members come first, so a team's label is the first name of the earliest
            // set it grew from.
            foreach (var n in item.Label)
                if (!labels.Contains(n)) labels.Add(n);
            teamSets.Add((labels, authors));
        }

        var teams = new List<Team>();
        foreach (var (memberNames, authors) in teamSets)
        {
            var members = memberNames
                .Select(n => merged.TryGetValue(n, out var p)
                    ? new Member(n, p.Damage, p.Taken, p.Healed, p.Deaths, true)
                    : new Member(n, 0, 0, 0, 0, false))
                .OrderByDescending(m => m.Damage)
                .ToList();

            teams.Add(new Team(
                Label: memberNames[0],
                Damage: Sum(members, m => m.Damage),
                Taken: Sum(members, m => m.Taken),
                Healed: Sum(members, m => m.Healed),
                Deaths: (uint)Sum(members, m => m.Deaths),
                Reporters: authors.Count,
                Members: members));
        }
        teams = teams.OrderByDescending(t => t.Damage).ToList();

        var onTeams = new HashSet<string>(teamSets.SelectMany(g => g.Canonical), StringComparer.Ordinal);
        // Solo covers players on no team who have any activity; players with all-zero rows are
        // left out.
        var solo = merged.Values
            .Where(p => !onTeams.Contains(p.Name) && (p.Damage > 0 || p.Taken > 0 || p.Healed != 0))
            .ToList();
        // This list holds every active player, team members included, ordered by damage and then
        // by name so ties sort in a stable order.
        var soloPlayers = merged.Values
            .Where(p => p.Damage > 0 || p.Taken > 0 || p.Healed != 0)
            .OrderByDescending(p => p.Damage)
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();

        // Count distinct senders, including a lone reporter or one whose
        // report names no party.
        var reporters = reports.Select(x => x.Me).Distinct(StringComparer.Ordinal).Count();

        return new Standings(
            Teams: teams,
            SoloDamage: Sum(solo, p => p.Damage),
            SoloPlayers: solo.Count,
            Total: total,
            Reporters: reporters,
            Players: soloPlayers,
            ElapsedMs: elapsed,
            LedgerText: ledgerText);
    }

    private static ulong Sum<T>(IEnumerable<T> xs, Func<T, ulong> f)
    {
        ulong t = 0;
        // Ulong arithmetic here is unchecked by default, so an overflowing sum would wrap rather
        // than throw.
        foreach (var x in xs) t += f(x);
        return t;
    }

    /// <summary>Lower median of a sequence (element ⌈n/2⌉), or 0 when it is
    /// empty. For two values it takes the smaller.</summary>
    private static ulong LowerMedian(IEnumerable<ulong> xs)
    {
        var sorted = xs.OrderBy(x => x).ToList();
        // Index (n-1)/2 picks the lower middle: four values 10, 20, 30, 40 give 20, and three
        // values give the middle one. A single inflated report therefore cannot raise a merged
        // figure unless it outnumbers the others.
        return sorted.Count == 0 ? 0 : sorted[(sorted.Count - 1) / 2];
    }

    /// <summary>
    /// Parse a participant's report:
    ///   "B1" NL
    ///   "F" SP MobId SP Mob SP MaxHp SP Hp SP Dead SP Observed NL
    ///   "M" SP MyNameHex NL                  (sender's character identity)
    ///   ["P" SP NameHex NL]...               (party roster)
    ///   ["A" SP NameHex SP Guild SP Dmg SP Taken SP Healed SP Deaths SP Hits [SP Crits SP MaxHit] NL]...
    ///   ["H" SP MyHandle NL]
    ///   ["E" SP ElapsedMs SP Grade NL]
    /// </summary>
    public static Report? Parse(string text)
    {
        // The length cap applies before splitting, so oversized input costs no parsing.
        if (string.IsNullOrEmpty(text) || text.Length > 8192) return null;
        // Carriage returns are stripped and blank lines dropped, so CRLF text and trailing
        // newlines parse the same.
        var lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 3 || lines[0] != "B1") return null;

        ushort mob = 0;
        ushort mobId = 0;
        ulong maxHp = 0, hp = 0, observed = 0;
        bool dead = false, haveFight = false, haveMe = false;
        string? me = null;
        var party = new List<string>();
        var players = new List<Player>();
        ulong elapsed = 0;
        ushort handle = 0;
        bool haveEnd = false, haveHandle = false;
        byte grade = 0;

        foreach (var raw in lines.Skip(1))
        {
            // Fields are split on single spaces, so a doubled space leaves an empty field that
            // fails its parse or name check.
            var p = raw.Split(' ');
            switch (p[0])
            {
                case "F":
                    // A second F line rejects the whole report.
                    if (p.Length != 7 || haveFight) return null;
                    // NumberStyles.None accepts plain digits only: no sign, whitespace or
                    // thousands separators.
                    if (!ushort.TryParse(p[1], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out mobId)
                        || !ushort.TryParse(p[2], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out mob)
                        || !ulong.TryParse(p[3], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out maxHp)
                        || !ulong.TryParse(p[4], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out hp)
                        || (p[5] is not ("0" or "1"))
                        || !ulong.TryParse(p[6], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out observed))
                        return null;
                    dead = p[5] == "1";
                    haveFight = true;
                    break;
                case "M":
                    if (p.Length != 2 || haveMe || !IsName(p[1])) return null;
                    me = p[1]; haveMe = true;
                    break;
                case "P":
                    if (p.Length != 2 || !IsName(p[1])) return null;
                    // The cap is checked before the duplicate test, so a repeated P line is
                    // dropped silently only while fewer than eight names are held.
                    if (party.Count >= MaxParty) return null;
                    if (!party.Contains(p[1])) party.Add(p[1]);
                    break;
                case "A":
                    // && binds tighter than ||, so this rejects any length other than 8 or 10, and
                    // also any invalid name.
                    if (p.Length != 8 && p.Length != 10 || !IsName(p[1])) return null;
                    // A repeated player or a row past MaxPlayers rejects the whole report rather
                    // than one row.
                    if (players.Count >= MaxPlayers || players.Any(x => x.Name == p[1])) return null;
                    // Crits and MaxHit stay 0 when the short eight-field form is used.
                    uint crits = 0; ulong maxHit = 0;
                    if (!uint.TryParse(p[2], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var guild)
                        || !ulong.TryParse(p[3], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var dmg)
                        || !ulong.TryParse(p[4], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var taken)
                        || !ulong.TryParse(p[5], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var healed)
                        || !uint.TryParse(p[6], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var deaths)
                        || !uint.TryParse(p[7], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var hits)
                        || (p.Length == 10
                            && (!uint.TryParse(p[8], System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out crits)
                                || !ulong.TryParse(p[9], System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out maxHit))))
                        return null;
                    // Bounding each figure keeps sums of up to 24 rows far below the ulong limit.
                    if (dmg > MaxNumber || taken > MaxNumber || healed > MaxNumber || maxHit > MaxNumber)
                        return null;
                    players.Add(new Player(p[1], guild, dmg, taken, healed,
                        deaths, hits, crits, maxHit));
                    break;
                // H = the sender's own handle; optional.
                case "H":
                    if (p.Length != 2 || haveHandle) return null;
                    if (!ushort.TryParse(p[1], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out handle))
                        return null;
                    haveHandle = true;
                    break;
                case "E":
                    if (p.Length != 3 || haveEnd) return null;
                    if (!ulong.TryParse(p[1], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out elapsed)
                        || !byte.TryParse(p[2], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out grade)
                        || elapsed > MaxElapsedMs
                        || grade > 2)
                        return null;
                    haveEnd = true;
                    break;
                default:
                    return null;
            }
        }

        // A mob of 0 is rejected, while a MobId of 0 is allowed.
        if (!haveFight || me is null || mob == 0) return null;
        // HP values travel as 32-bit numbers on the wire.
        const ulong maxHpValue = uint.MaxValue;
        if (maxHp > maxHpValue || hp > maxHpValue || observed > MaxNumber) return null;
        // An observed total past three times the mob's maximum HP is forged;
        // drop the whole report rather than merge it.
        if (maxHp > 0 && observed > maxHp * 3) return null;

        return new Report(mobId, mob, maxHp, hp, dead, observed, me, party, players, elapsed, grade, handle);
    }

    /// <summary>
    /// Build the standings text:
    ///   "B1" SP reporters SP total NL
    ///   per team: "T" SP damage SP taken SP healed SP deaths SP reporters SP mine SP label NL
    ///       "U" SP name SP damage SP taken SP healed SP deaths SP seen NL   (the team's people)
    ///   "E" SP elapsed NL
    ///   "R" SP name SP guild SP damage SP taken SP healed SP deaths SP hits SP crits SP maxHit NL
    ///   [ledger text]
    ///   "S" SP soloDamage SP soloPlayers NL
    ///
    /// Each team lists all of its people whether or not a report has seen
    /// them yet (seen=0 is still a member).
    /// </summary>
    public static string Format(Standings s, string? me)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("B1 ").Append(s.Reporters).Append(' ').Append(s.Total).Append('\n');
        foreach (var t in s.Teams)
        {
            // Mine is 1 when the requesting name is among the team's members, whether seen or not.
            var mine = me is not null && t.Members.Any(m => m.Name == me);
            sb.Append("T ").Append(t.Damage)
              .Append(' ').Append(t.Taken)
              .Append(' ').Append(t.Healed)
              .Append(' ').Append(t.Deaths)
              .Append(' ').Append(t.Reporters)
              .Append(' ').Append(mine ? 1 : 0)
              .Append(' ').Append(t.Label)
              .Append('\n');
            foreach (var m in t.Members)
                sb.Append("U ").Append(m.Name)
                  .Append(' ').Append(m.Damage)
                  .Append(' ').Append(m.Taken)
                  .Append(' ').Append(m.Healed)
                  .Append(' ').Append(m.Deaths)
                  .Append(' ').Append(m.Seen ? 1 : 0)
                  .Append('\n');
        }
        sb.Append("E ").Append(s.ElapsedMs).Append('\n');
        foreach (var p in s.Players)
            sb.Append("R ").Append(p.Name).Append(' ').Append(p.Guild)
              .Append(' ').Append(p.Damage)
              .Append(' ').Append(p.Taken)
              .Append(' ').Append(p.Healed)
              .Append(' ').Append(p.Deaths)
              .Append(' ').Append(p.Hits)
              .Append(' ').Append(p.Crits)
              .Append(' ').Append(p.MaxHit)
              .Append('\n');
        // The ledger text as it was sent, ending in a newline.
        var ledgerText = s.LedgerText;
        if (ledgerText is { Length: > 0 })
        {
            sb.Append(ledgerText);
            // Ledger text ends with a newline, so the S line always starts on its own line.
            if (ledgerText[^1] != '\n') sb.Append('\n');
        }
        sb.Append("S ").Append(s.SoloDamage).Append(' ').Append(s.SoloPlayers).Append('\n');
        return sb.ToString();
    }

    private static bool IsName(string s)
    {
        var n = s.Length;
        // Names are lowercase hex of even length from 2 to 40 characters; uppercase letters are
        // rejected.
        return n > 0 && n <= MaxNameHex && n % 2 == 0
            && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    public sealed record Player(
        string Name, uint Guild, ulong Damage, ulong Taken, ulong Healed, uint Deaths,
        uint Hits, uint Crits = 0, ulong MaxHit = 0);

    public sealed record Report(
        ushort MobId, ushort Mob, ulong MaxHp, ulong Hp, bool Dead,
        ulong Observed, string Me, IReadOnlyList<string> Party, IReadOnlyList<Player> Players,
        ulong ElapsedMs = 0, byte Grade = 0, ushort MyHandle = 0);

    public sealed record Member(
        string Name, ulong Damage, ulong Taken, ulong Healed, uint Deaths, bool Seen);

    public sealed record Team(
        string Label, ulong Damage, ulong Taken, ulong Healed, uint Deaths, int Reporters,
        IReadOnlyList<Member> Members);

    public sealed record Standings(
        IReadOnlyList<Team> Teams, ulong SoloDamage, int SoloPlayers,
        ulong Total, int Reporters, IReadOnlyList<Player> Players, ulong ElapsedMs,
        string? LedgerText = null);
}
