using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Mirage.Core.Net;

/// <summary>
/// Bounds how much a single client can pull: at most N streams at once,
/// and at most M bytes started per rolling hour.
///
/// Bytes are counted when a download *starts*, conservatively - a cut-off download is not
/// credited back; its bytes only age out of the rolling hour.
/// </summary>
public sealed partial class DownloadLimiter
{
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
    public (long Bytes, int Active) Usage(IPAddress address)
    {
        if (!_entries.TryGetValue(Normalize(address), out var e))
            return (0, 0);
        lock (e)
        {
            Prune(e, _clock());
            return (e.Sum, e.Active);
        }
    }
}
