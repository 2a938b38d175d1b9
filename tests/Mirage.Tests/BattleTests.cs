using System.Buffers.Binary;
using System.Text;
using Mirage.Core.Battle;

namespace Mirage.Tests;

public sealed class BattleTests
{
    private DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The length byte counts the opcode and the body but not itself. A 2-byte body gives length 4
    /// and 5 bytes in all.
    /// </summary>
    private static byte[] Message(ushort op, params byte[] body)
    {
        var m = new byte[3 + body.Length];
        m[0] = (byte)(2 + body.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(1), op);
        body.CopyTo(m, 3);
        return m;
    }

    /// <summary>
    /// Names are fixed 20-byte fields padded with zero bytes.
    /// </summary>
    private static byte[] Name(string s) => Encoding.ASCII.GetBytes(s.PadRight(20, '\0'));

    /// <summary>
    /// Bytes 4–5 of the body stay zero. In these streams rest is the HP left after the hit: from
    /// 1000 HP, a 300 hit leaves 700.
    /// </summary>
    private static byte[] Hit(ushort attacker, ushort defender, ushort wire, uint rest, ushort order)
    {
        var b = new byte[14];
        BinaryPrimitives.WriteUInt16LittleEndian(b, attacker);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), defender);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), wire);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), rest);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(12), order);
        return Message(0x2448, b);
    }

    /// <summary>
    /// The mob handle 100 is at offset 1, HP at 3, max HP 1000 at 7 and the order at 28.
    /// </summary>
    private static byte[] Target(uint hp, ushort order)
    {
        var target = new byte[30];
        BinaryPrimitives.WriteUInt16LittleEndian(target.AsSpan(1), 100);
        BinaryPrimitives.WriteUInt32LittleEndian(target.AsSpan(3), hp);
        BinaryPrimitives.WriteUInt32LittleEndian(target.AsSpan(7), 1000);
        BinaryPrimitives.WriteUInt16LittleEndian(target.AsSpan(28), order);
        return Message(0x2402, target);
    }

    /// <summary>
    /// Order of setup: own name, own handle 1, the ally with handle 2, then mob handle 100 with id
    /// 0x022B, which is 555 as the assertions expect.
    /// </summary>
    private static byte[] Stream(bool withTargetInfo, params byte[][] hits)
    {
        var own = new byte[24];
        Name("Me").CopyTo(own, 4);
        var player = new byte[194];
        BinaryPrimitives.WriteUInt16LittleEndian(player, 2);
        Name("Ally").CopyTo(player, 2);
        player[32] = 3;
        var parts = new List<byte[]>
        {
            Message(0x1038, own), Message(0x1802, 1, 0), Message(0x1C06, player), Message(0x1C08, 100, 0, 0, 0x2B, 0x02),
        };
        // The player message is longer than 255 bytes with its opcode: use the escaped length.
        parts[2] = [0, .. BitConverter.GetBytes((ushort)(2 + player.Length)), 0x06, 0x1C, .. player];
        if (withTargetInfo) parts.Add(Target(1000, 1));
        parts.AddRange(hits);
        return parts.SelectMany(p => p).ToArray();
    }

    /// <summary>
    /// Mob 100 dies to handle 1, the own handle, so the killer is "Me".
    /// </summary>
    private static readonly byte[] Kill = Message(0x244A, 100, 0, 1, 0);

    private (BattleLedger Ledger, ZoneStreamReader Reader, List<string> Ended, List<FightRecord> Records) Open()
    {
        var ledger = new BattleLedger(() => _now);
        var ended = new List<string>();
        var records = new List<FightRecord>();
        ledger.FightEnded = ended.Add;
        ledger.FightRecorded = records.Add;
        return (ledger, new ZoneStreamReader(ledger.Open("zone1", "::ffff:10.0.0.1")), ended, records);
    }

    /// <summary>
    /// 7-byte pieces split headers and bodies across Feed calls, so the reader has to carry partial
    /// messages over.
    /// </summary>
    private static void FeedInChunks(ZoneStreamReader reader, byte[] data)
    {
        for (int i = 0; i < data.Length; i += 7)
            reader.Feed(data.AsSpan(i, Math.Min(7, data.Length - i)));
    }

    [Fact]
    public void StreamIsDecodedIntoOneRecordedFight()
    {
        var (ledger, reader, ended, records) = Open();
        // Me deals 300 + 500 = 800 and Ally deals 200. The 1000 total equals the max HP.
        FeedInChunks(reader, Stream(true, Hit(1, 100, 300, 700, 2), Hit(2, 100, 200, 500, 3), Hit(1, 100, 500, 0, 4), Kill));

        Assert.False(reader.Broken);
        var line = Assert.Single(ended);
        Assert.StartsWith("battle: fight over zone=zone1 mob=100 id=555 total=1000 maxhp=1000", line);
        var record = Assert.Single(records);
        Assert.Equal(1000UL, record.Total);
        Assert.Equal("Me", Encoding.ASCII.GetString(record.Killer!));
        Assert.Equal(new[] { ("Me", 800UL), ("Ally", 200UL) },
            record.Players.Select(p => (Encoding.ASCII.GetString(p.Name), p.Dmg)));
        Assert.Contains("fights=1", ledger.Status());
    }

    [Fact]
    public void EachHitIsCountedOnceWhateverTheLineOrder()
    {
        // A kill line ahead of the hit whose order its slot takes; a repeat of a hit that took an
        // HP point's place, arriving once that hit has settled.
        var arrivals = new[]
        {
            new[] { Stream(true, Hit(1, 100, 300, 700, 2), Hit(1, 100, 500, 0, 4), Hit(2, 100, 200, 500, 3)), Kill },
            new[] { Stream(true, Hit(1, 100, 300, 700, 2), Target(500, 3), Hit(2, 100, 200, 500, 3)), null!,
                Hit(1, 100, 500, 0, 4), Hit(2, 100, 200, 500, 3), Kill },
        };
        foreach (var lines in arrivals)
        {
            var (_, reader, ended, records) = Open();
            // A null entry advances the clock by Settle instead of feeding bytes.
            foreach (var line in lines)
                if (line is null) _now += BattleLedger.Settle;
                else reader.Feed(line);

            Assert.Single(ended);
            var record = Assert.Single(records);
            Assert.Equal(1000UL, record.Total);
            Assert.Equal(new[] { ("Me", 800UL), ("Ally", 200UL) },
                record.Players.Select(p => (Encoding.ASCII.GetString(p.Name), p.Dmg)));
        }
    }

    [Fact]
    public void SnapshotReadsBackAndCommitsNothing()
    {
        var (ledger, reader, ended, records) = Open();
        reader.Feed(Stream(false, Hit(1, 100, 300, 500, 5)));
        var text = ledger.Snapshot("10.0.0.1", 1, 100, false)!;
        var snap = BattleLedger.Parse(text)!;
        Assert.False(snap.Dead);
        Assert.Equal(300UL, snap.Total);
        // The HP beside that total is the one of the line still settling.
        Assert.Equal(500u, snap.Hp);
        Assert.Equal(555, snap.MobId);

        // A late line of a higher HP is the same fight, not a new one.
        reader.Feed(Hit(2, 100, 200, 700, 4));
        reader.Feed(Hit(1, 100, 500, 0, 6));
        reader.Feed(Kill);

        Assert.Single(ended);
        var record = Assert.Single(records);
        Assert.Equal(2, record.Players.Count);
        Assert.Contains("fights=1 previous=0", ledger.Status());
    }

    [Fact]
    public void FightEndedBySnapshotIsReportedOnce()
    {
        var (ledger, reader, ended, records) = Open();
        reader.Feed(Stream(true, Hit(1, 100, 1000, 0, 2)));
        // Moving past Settle lets the lethal hit settle, so the snapshot already sees the mob
        // dead. The kill line that follows must not end the fight a second time.
        _now += BattleLedger.Settle;
        var snap = BattleLedger.Parse(ledger.Snapshot("10.0.0.1", 1, 100, false)!)!;
        reader.Feed(Kill);

        Assert.True(snap.Dead);
        Assert.Single(ended);
        Assert.Single(records);
    }

    /// <summary>
    /// Only the first callback the stream reaches throws. Counting OwnHandle calls shows whether
    /// the reader went on after the throw.
    /// </summary>
    private sealed class ThrowingSink : IZoneSink
    {
        public int Handles;
        public void OwnName(ReadOnlySpan<byte> name) => throw new InvalidOperationException();
        public void OwnHandle(ushort handle) => Handles++;
        public void Player(ushort handle, ReadOnlySpan<byte> name, byte cls, uint guild) { }
        public void Mob(ushort handle, ushort mobId) { }
        public void TargetInfo(ushort handle, uint hp, uint maxHp, ushort order) { }
        public void Hit(in HitEvent e) { }
        public void Killed(ushort dead, ushort attacker) { }
    }

    [Fact]
    public void FailingSinkBreaksTheReaderForGood()
    {
        // A 16-bit length can't outgrow the buffer (it holds two of the largest messages), so a
        // failing callback is what breaks the stream.
        var sink = new ThrowingSink();
        var reader = new ZoneStreamReader(sink);
        reader.Feed(Stream(false));
        reader.Feed(Message(0x1802, 1, 0));
        Assert.True(reader.Broken);
        // Handles stays 0, so even the well-formed message fed after the throw is dropped.
        Assert.Equal(0, sink.Handles);
    }

    /// <summary>
    /// The F line's last field is the fight total, myDmg + allyDmg.
    /// </summary>
    private static string Report(string me, ulong myDmg, ulong allyDmg) =>
        $"B1\nF 555 100 1000 0 1 {myDmg + allyDmg}\nM {me}\nP 4d65\nP 416c6c79\n" +
        $"A 4d65 0 {myDmg} 0 0 0 3\nA 416c6c79 0 {allyDmg} 0 0 0 1\nE 5000 0\n";

    [Fact]
    public void LiveReportsMergeIntoStandings()
    {
        Assert.Null(BattleLive.Parse("B1\nF 555 0 1000 0 1 10\nM 4d65\n"));
        // The M entry has to be written exactly as one of the P entries, including letter case. An
        // incomplete report also parses to null.
        Assert.Null(BattleLive.Parse(Report("4D65", 800, 200)));
        var mine = BattleLive.Parse(Report("4d65", 800, 200))!;
        Assert.Equal(2, mine.Players.Count);

        var live = new BattleLive();
        var now = DateTimeOffset.UtcNow;
        live.Submit(mine, now);
        // The second report covers the same fight from the other player. Merging must not add its
        // damage again, so the standings still total 1000.
        var standings = live.Submit(BattleLive.Parse(Report("416c6c79", 800, 200))!, now);
        var text = BattleLive.Format(standings, "4d65");

        Assert.StartsWith("B1 2 1000\n", text);
        Assert.Contains("R 4d65 0 800 0 0 0 3 0 0\n", text);
        Assert.Contains("R 416c6c79 0 200 0 0 0 1 0 0\n", text);
        Assert.Contains("\nE 5000\n", text);
    }
}
