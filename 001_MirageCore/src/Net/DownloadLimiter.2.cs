using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Mirage.Core.Net
{
    /// <summary>
    /// Bounds how much a single client can pull: at most N streams at once,
    /// and at most M bytes started per rolling hour.
    ///
    /// Bytes are counted when a download *starts*, conservatively - a cut-off download is not
    /// credited back; its bytes only age out of the rolling hour.
    /// </summary>
    public sealed class DownloadLimiter
    {
        public enum Refusal { None, Concurrent, Hourly }

        private readonly ConcurrentDictionary<IPAddress, Entry> _entries = new();
        private readonly Func<DateTimeOffset> _clock;
        private readonly HashSet<IPAddress> _exempt;
        private long _calls;

        public int MaxConcurrent { get; }
        public long MaxBytesPerHour { get; }

        public DownloadLimiter(int maxConcurrent, long maxBytesPerHour, IEnumerable<IPAddress>? exempt = null, Func<DateTimeOffset>? clock = null)
        {
            // Both limits are held at 1 or more, so a zero or negative setting can't refuse
            // everything.
            MaxConcurrent = Math.Max(1, maxConcurrent);
            MaxBytesPerHour = Math.Max(1, maxBytesPerHour);
            // Exempt addresses are normalized the same way as lookups, so a v6 exemption covers
            // its whole /64.
            _exempt = new HashSet<IPAddress>((exempt ?? Array.Empty<IPAddress>()).Select(Normalize));
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Reserves a slot. The returned handle must be disposed when the transfer ends, or the
        /// address stays counted as active. Returns null when refused, together with the reason
        /// and how long a polite client should wait before asking again.
        /// </summary>
        public IDisposable? TryStart(IPAddress address, long bytes, out Refusal refusal, out TimeSpan retryAfter)
        {
            refusal = Refusal.None;
            retryAfter = TimeSpan.Zero;

            // A null address is let through without being counted.
            if (address is null)
                return NoLease.Instance;
            address = Normalize(address);
            // Loopback and exempt addresses get a no-op handle and never reach the dictionary.
            if (IPAddress.IsLoopback(address) || _exempt.Contains(address))
                return NoLease.Instance;

            // The same instant is used for the sweep and for the decision.
            var now = _clock();
            // Every 1024th call sweeps out idle entries, which keeps the dictionary from being
            // an unbounded growth path driven by every address that ever connected.
            if (Interlocked.Increment(ref _calls) % 1024 == 0)
                Sweep(now);

            // TryRemove can land between GetOrAdd and the lock below (another thread observed this
            // entry as empty-and-idle and dropped it while we were waiting for the monitor), which
            // would otherwise vanish this request's accounting into an entry nobody looks up again.
            // Re-check under the lock and retry with the dictionary's current view instead.
            while (true)
            {
                var e = _entries.GetOrAdd(address, _ => new Entry());
                lock (e)
                {
                    // If Sweep removed this entry while we waited for the lock, or a newer entry
                    // replaced it, take the loop again so the request is counted on the entry the
                    // dictionary now holds.
                    if (!_entries.TryGetValue(address, out var current) || !ReferenceEquals(current, e))
                        continue;
                    return Decide(e, now, bytes, out refusal, out retryAfter);
                }
            }
        }

        private IDisposable? Decide(Entry e, DateTimeOffset now, long bytes, out Refusal refusal, out TimeSpan retryAfter)
        {
            refusal = Refusal.None;
            retryAfter = TimeSpan.Zero;
            Prune(e, now);

            // The concurrency cap is checked first, so a client at the cap is refused even when
            // its byte budget has room left.
            if (e.Active >= MaxConcurrent)
            {
                refusal = Refusal.Concurrent;
                // No better information than "one of them finishes soon".
                retryAfter = TimeSpan.FromSeconds(10);
                return null;
            }
            // Negative sizes count as zero, so they can't lower Sum.
            bytes = Math.Max(0, bytes);
            // A first download that's already larger than the whole budget still goes through -
            // refusing it entirely, every time, can't ever succeed for a client whose one
            // legitimate request happens to be big.
            if (e.Sum + bytes > MaxBytesPerHour && e.Sum > 0)
            {
                refusal = Refusal.Hourly;
                // Advises waiting until enough of the oldest started requests have aged out for
                // this request to fit again. Loop is bounded by the queue length.
                long reclaimed = 0;
                // This is the fallback if no prefix of the queue frees enough room. It can't
                // happen while Sum equals the queue total, because draining every start leaves
                // room for any request that fits the cap.
                retryAfter = TimeSpan.FromMinutes(60);
                foreach (var (t, n) in e.Started)
                {
                    reclaimed += n;
                    // The budget frees up once the oldest starts age out. With a cap of 100, a Sum
                    // of 90 from starts of 50 and then 40, and a request for 30: dropping 50 gives
                    // 40 + 30 = 70, which fits, so the client is told to wait until the first
                    // start is one hour old.
                    if (e.Sum - reclaimed + bytes <= MaxBytesPerHour)
                    {
                        retryAfter = (t.AddHours(1) - now);
                        break;
                    }
                }
                // A start close to the hour boundary can give a wait near zero or below it, so the
                // advice is held at one second or more.
                if (retryAfter < TimeSpan.FromSeconds(1)) retryAfter = TimeSpan.FromSeconds(1);
                return null;
            }

            e.Active++;
            // Zero-byte starts use a concurrency slot but leave nothing in the queue.
            if (bytes > 0)
            {
                e.Started.Enqueue((now, bytes));
                e.Sum += bytes;
            }
            return new Lease(e);
        }

        /// <summary>
        /// Whether another refusal warning should go to the log – one per address every 10 minutes.
        /// Always true for an address that has no entry.
        /// </summary>
        public bool ShouldLogRefusal(IPAddress address)
        {
            // An address that was never seen has no entry, so the log throttle can't hold it back.
            if (!_entries.TryGetValue(Normalize(address), out var e)) return true;
            lock (e)
            {
                var now = _clock();
                if (now - e.LastRefusalLogged < TimeSpan.FromMinutes(10)) return false;
                e.LastRefusalLogged = now;
                return true;
            }
        }

        /// <summary>
        /// Snapshot of what's counted against an address right now, for logging a refusal.
        /// (0, 0) both when the address has nothing outstanding and when it was never seen.
        /// </summary>
        public (long Bytes, int Concurrent) Usage(IPAddress address)
        {
            if (!_entries.TryGetValue(Normalize(address), out var e))
                return (0, 0);
            lock (e)
            {
                Prune(e, _clock());
                return (e.Sum, e.Active);
            }
        }

        /// <summary>
        /// How many bytes a Range header, against a file of this length, would actually transfer.
        /// Unparseable or multi-range requests count as the whole file - underestimating would
        /// let a malformed-range-per-request client sidestep the budget entirely.
        /// </summary>
        public static long RequestedBytes(string? rangeHeader, long fileLength)
        {
            if (fileLength <= 0) return 0;
            if (string.IsNullOrWhiteSpace(rangeHeader)) return fileLength;
            var h = rangeHeader.Trim();
            if (!h.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || h.Contains(','))
                return fileLength;
            var spec = h[6..].Trim();
            var dash = spec.IndexOf('-');
            if (dash < 0) return fileLength;
            var start = spec[..dash].Trim();
            var end = spec[(dash + 1)..].Trim();
            if (start.Length == 0)
            {
                // Suffix range – bytes=-N is the last N bytes.
                if (!long.TryParse(end, out var last) || last < 0) return fileLength;
                // For a 1000-byte file, bytes=-5000 counts 1000 bytes.
                return Math.Min(last, fileLength);
            }
            // A start past the end of the file can't be satisfied, so it is charged as the whole
            // file.
            if (!long.TryParse(start, out var first) || first < 0 || first >= fileLength)
                return fileLength;
            if (end.Length == 0) return fileLength - first;
            if (!long.TryParse(end, out var last2) || last2 < first) return fileLength;
            // The end is clamped to the last byte. For a 1000-byte file, bytes=900-5000 counts
            // 1000 - 1 - 900 + 1 = 100 bytes.
            return Math.Min(last2, fileLength - 1) - first + 1;
        }

        private static IPAddress Normalize(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6) return ip.MapToIPv4();
            // Mask a v6 address to its /64, so a client that wanders across addresses in its
            // prefix doesn't look like a fresh address with a fresh budget.
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !IPAddress.IsLoopback(ip))
            {
                var b = ip.GetAddressBytes();
                // Zeroing the last 8 bytes keeps the /64 prefix, so 2001:db8::1 and 2001:db8::ffff
                // share one entry and one budget.
                Array.Clear(b, 8, 8);
                return new IPAddress(b);
            }
            return ip;
        }

        private static void Prune(Entry e, DateTimeOffset now)
        {
            var cutoff = now.AddHours(-1);
            // A start exactly one hour old has already aged out, which matches the retry time
            // computed in Decide.
            while (e.Started.Count > 0 && e.Started.Peek().Start <= cutoff)
                e.Sum -= e.Started.Dequeue().Bytes;
        }

        /// <summary>
        /// Drops entries with nothing outstanding. Removal happens under the entry's own lock,
        /// which TryStart re-confirms against, so an entry being actively reused
        /// can't get dropped out from under it.
        /// </summary>
        private void Sweep(DateTimeOffset now)
        {
            foreach (var pair in _entries)
            {
                lock (pair.Value)
                {
                    Prune(pair.Value, now);
                    // An entry whose refusal was logged in the last 10 minutes is kept, so the log
                    // throttle isn't reset by a sweep.
                    if (pair.Value.Active == 0 && pair.Value.Started.Count == 0 && now - pair.Value.LastRefusalLogged > TimeSpan.FromMinutes(10))
                        _entries.TryRemove(pair);
                }
            }
        }

        private sealed class Entry
        {
            public readonly Queue<(DateTimeOffset Start, long Bytes)> Started = new();
            public int Active;
            public long Sum;
            /// <summary>
            /// MinValue makes the first refusal always log.
            /// </summary>
            public DateTimeOffset LastRefusalLogged = DateTimeOffset.MinValue;
        }

        private sealed class Lease : IDisposable
        {
            private Entry? _e;
            public Lease(Entry e) => _e = e;
            public void Dispose()
            {
                // Exchange makes a double Dispose decrement Active only once.
                var e = Interlocked.Exchange(ref _e, null);
                if (e is null) return;
                lock (e) e.Active--;
            }
        }

        private sealed class NoLease : IDisposable
        {
            public static readonly NoLease Instance = new();
            public void Dispose() { }
        }
    }
}
