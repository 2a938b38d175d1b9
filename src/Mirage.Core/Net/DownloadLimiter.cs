using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Mirage.Core.Net;

/// Per-IP caps on backup downloads: how many may run at once, and how many bytes each address
/// may fetch per hour.
public sealed partial class DownloadLimiter
{
    public enum Refusal { None, Concurrent, Hourly }

    public int MaxConcurrent { get; }
    public long MaxBytesPerHour { get; }

    private readonly Func<DateTimeOffset> _clock;
    private readonly HashSet<IPAddress> _exempt;
    private readonly ConcurrentDictionary<IPAddress, Entry> _entries = new();
    private long _calls;

    public DownloadLimiter(int maxConcurrent, long maxBytesPerHour,
        IEnumerable<IPAddress>? exempt = null, Func<DateTimeOffset>? clock = null)
    {
        // A zero or negative setting still allows one download at a time and one byte per hour,
        // never none.
        MaxConcurrent = Math.Max(1, maxConcurrent);
        MaxBytesPerHour = Math.Max(1, maxBytesPerHour);
        // Normalised so an admin's "::ffff:1.2.3.4" still exempts the client that connects as 1.2.3.4.
        _exempt = new HashSet<IPAddress>((exempt ?? []).Select(Normalize));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// Claim a download slot for <paramref name="address"/>. Null means refuse — and then
    /// <paramref name="retryAfter"/> is the earliest the hourly budget will have room again.
    public IDisposable? TryStart(IPAddress? address, long bytes, out Refusal refusal, out TimeSpan retryAfter)
    {
        refusal = Refusal.None;
        retryAfter = TimeSpan.Zero;
        // A download with no address is not counted.
        if (address == null) return NoLease.Instance;
        var ip = Normalize(address);
        // Behind a reverse proxy every visitor arrives as the proxy's own address: without this
        // exemption the whole site shares the per-IP caps. Loopback is the same machine.
        if (IPAddress.IsLoopback(ip) || _exempt.Contains(ip)) return NoLease.Instance;
        var now = _clock();
        // Every 1024 calls drop quiet entries, or a port scan leaks one entry per address.
        if (Interlocked.Increment(ref _calls) % 1024 == 0) Sweep(now);
        while (true) // a concurrent sweep can retire the entry between read and lock
        {
            var entry = _entries.GetOrAdd(ip, _ => new Entry());
            lock (entry)
            {
                // Sweep removes an entry only while holding its lock. Once this lock is held and
                // the map still points here, the entry stays live until it is released.
                if (!_entries.TryGetValue(ip, out var current) || !ReferenceEquals(current, entry))
                    continue; // retired: decide on the live one
                return Decide(entry, now, bytes, out refusal, out retryAfter);
            }
        }
    }

    // Caller holds entry's lock.
    private IDisposable? Decide(Entry e, DateTimeOffset now, long bytes, out Refusal refusal, out TimeSpan retryAfter)
    {
        refusal = Refusal.None;
        retryAfter = TimeSpan.Zero;
        // Pruning first means Sum covers only downloads started within the last hour.
        Prune(e, now);
        if (e.Active >= MaxConcurrent)
        {
            // The slot frees at the end of THIS download, which only the client knows.
            refusal = Refusal.Concurrent;
            retryAfter = TimeSpan.FromSeconds(10);
            return null;
        }
        bytes = Math.Max(0, bytes);
        // With nothing counted this hour, one download is allowed even if it alone exceeds the
        // cap; otherwise a file larger than the cap could never be fetched. For example, with a 1
        // GB cap and Sum 0, a 3 GB request passes and then blocks further downloads for an hour.
        if (e.Sum + bytes > MaxBytesPerHour && e.Sum > 0)
        {
            refusal = Refusal.Hourly;
            long freed = 0;
            retryAfter = TimeSpan.FromHours(1);
            // Find the oldest start whose expiry leaves room. With a cap of 10, queued (t0, 4) and
            // (t1, 5) and a request of 3, freeing 4 gives 5 + 3 = 8, so the retry is at t0 plus
            // one hour. A request over the cap passes alone, so its retry is at the last start's
            // expiry.
            foreach (var (when, dl) in e.Started) // oldest first
            {
                freed += dl;
                if (e.Sum - freed + bytes <= MaxBytesPerHour || freed == e.Sum)
                {
                    retryAfter = when.AddHours(1) - now;
                    break;
                }
            }
            // The oldest start can be a moment from expiry; never advise a retry of under one
            // second.
            if (retryAfter < TimeSpan.FromSeconds(1)) retryAfter = TimeSpan.FromSeconds(1);
            return null;
        }
        e.Active++;
        // A zero-byte request takes a slot but adds nothing to the hourly total.
        if (bytes > 0)
        {
            e.Started.Enqueue((now, bytes));
            e.Sum += bytes;
        }
        // The lease releases only the slot. Bytes stay charged for the full hour even if the
        // transfer is cut short.
        return new Lease(e);
    }

    /// How many bytes a GET will actually deliver — the range, not the file, so resuming a
    /// download is charged only for what is left.
    public static long RequestedBytes(string? rangeHeader, long fileLength)
    {
        if (fileLength <= 0) return 0;
        if (string.IsNullOrWhiteSpace(rangeHeader)) return fileLength;
        string h = rangeHeader.Trim();
        // Forms understood: suffix "-N", open-ended "S-", closed "S-E". Multi-range and anything
        // unparseable is charged the whole file — never the benefit of the doubt.
        if (!h.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || h.Contains(','))
            return fileLength;
        string spec = h[6..].Trim();
        int dash = spec.IndexOf('-');
        if (dash < 0) return fileLength;
        string start = spec[..dash].Trim();
        string end = spec[(dash + 1)..].Trim();
        if (start.Length == 0) // suffix: the last N bytes
            return long.TryParse(end, out long n) && n >= 0 ? Math.Min(n, fileLength) : fileLength;
        if (!long.TryParse(start, out long first) || first < 0 || first >= fileLength)
            return fileLength;
        // "bytes=200-" on a 1000-byte file costs 800.
        if (end.Length == 0) return fileLength - first;
        if (!long.TryParse(end, out long last) || last < first) return fileLength;
        // The end is clamped to the last byte: "bytes=0-99" costs 100, and "bytes=900-5000" on a
        // 1000-byte file also costs 100.
        return Math.Min(last, fileLength - 1) - first + 1;
    }

    private sealed class Entry
    {
        public int Active;
        public long Sum;
        public readonly Queue<(DateTimeOffset When, long Bytes)> Started = new();
        public DateTimeOffset LastRefusalLogged = DateTimeOffset.MinValue;
    }

    private sealed class Lease(Entry e) : IDisposable
    {
        private Entry? _entry = e;
        public void Dispose()
        {
            var entry = Interlocked.Exchange(ref _entry, null); // exactly once however many times called
            if (entry == null) return;
            lock (entry) entry.Active--;
        }
    }

    private sealed class NoLease : IDisposable
    {
        public static readonly NoLease Instance = new();
        public void Dispose() { }
    }

    // A mapped "::ffff:1.2.3.4" is the IPv4 address; other IPv6 addresses group by their /64.
    private static IPAddress Normalize(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) return ip.MapToIPv4();
        // One IPv6 subscriber holds a whole /64, so fold each address to its /64.
        if (ip.AddressFamily != AddressFamily.InterNetworkV6 || IPAddress.IsLoopback(ip)) return ip;
        var b = ip.GetAddressBytes();
        // This zeroes the low 64 bits: 2001:db8:1:2:aaaa::1 counts as 2001:db8:1:2::.
        Array.Clear(b, 8, 8);
        return new IPAddress(b);
    }

    private static void Prune(Entry e, DateTimeOffset now)
    {
        var cutoff = now.AddHours(-1);
        // A start exactly one hour old no longer counts.
        while (e.Started.Count > 0 && e.Started.Peek().When <= cutoff)
            e.Sum -= e.Started.Dequeue().Bytes;
    }

    private void Sweep(DateTimeOffset now)
    {
        foreach (var kv in _entries)
        {
            lock (kv.Value)
            {
                Prune(kv.Value, now);
                // An entry with a recent refusal log is kept, so the ten-minute log throttle is
                // not reset by a sweep.
                if (kv.Value.Active == 0 && kv.Value.Started.Count == 0 &&
                    now - kv.Value.LastRefusalLogged > TimeSpan.FromMinutes(10))
                    _entries.TryRemove(kv);
            }
        }
    }
}
