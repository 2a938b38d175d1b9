using System.Globalization;

namespace Mirage.Core.Net;

/// <summary>
/// The decision of which path a game session uses, kept outside the launcher window so it can be
/// tested on its own — the launcher only asks these questions and acts on the answer:
/// <list type="number">
///   <item><description>
///   <b>Never plan a switch you cannot deliver.</b> A switch requires a door that is already up;
///   without one the direct launch proceeds and the relay is retried afterwards.
/// </description></item>
/// <item><description>
///   <b>With relay routing on, decide nothing.</b> When the switch is on and the door stands,
///   the relay is chosen unconditionally; no probe runs.
/// </description></item>
/// <item><description>
///   <b>Leave a hint for the NEXT launch, not this one.</b> A direct session that ends early
///   makes the next launch relay-first.
/// </description></item>
/// </list>
/// </summary>
public static class LinkRouteRules
{
    public enum Choice
    {
        /// Open the game on the real host address, after the direct check succeeded.
        Direct,

        /// The setting is on: the relay, unconditionally — no probe ran and none may overrule it.
        RelaySwitch,

        /// The door already stands: hand the game that same address.
        RelayAlready,

        /// The direct check failed: open through the relay.
        RelayCheckFailed,

        /// No switch, but a fresh drop hint: open through the relay.
        RelayAfterDrop,

        /// The local door is not accepting yet. Start the direct launch and bring the relay up
        /// in the background — never hold a user for it.
        DirectRelayNotReady
    }

    /// A direct session that ended within this window leaves a hint for the next launch.
    public static readonly TimeSpan EarlyDropWindow = TimeSpan.FromMinutes(3);

    /// How long a drop hint steers the next launch.
    public static readonly TimeSpan HintLife = TimeSpan.FromHours(2);

    /// The single place this entry's path is decided. Pure: every input is a plain value, so the
    /// whole decision is testable without a window or a network.
    public static Choice ForGameStart(bool switchOn, bool relayActive, bool relayReady,
        bool hintFresh, Func<bool> directWorks)
    {
        // A running door decides nothing: the game is already on it.
        if (relayActive) return Choice.RelayAlready;
        // A door that is not accepting cannot be delivered now; starting direct keeps the
        // user playable and the door is retried by the caller.
        if (!relayReady) return Choice.DirectRelayNotReady;
        // Switch on and the door stands: unconditional, as above.
        if (switchOn) return Choice.RelaySwitch;
        // A drop hint outranks the direct probe: a hint already means a real direct session
        // fell off, so routing through the relay is the better bet.
        if (hintFresh) return Choice.RelayAfterDrop;
        // The probe is a callback, so it runs only after every cheaper answer has been ruled out,
        // and at most once.
        if (!directWorks()) return Choice.RelayCheckFailed;
        return Choice.Direct;
    }

    /// Whether the chosen path runs through the relay at all.
    public static bool UsesRelay(Choice c) =>
        c is Choice.RelaySwitch or Choice.RelayAlready or Choice.RelayCheckFailed or Choice.RelayAfterDrop;

    /// <summary>
    /// Whether a direct session that ended leaves a hint for the next launch: only one that
    /// ended within <see cref="EarlyDropWindow"/> does.
    /// </summary>
    public static bool LeaveHint(bool gameWentDirect, TimeSpan ranFor)
    {
        // Exactly three minutes leaves no hint, and neither does a negative duration from a clock
        // step; 2 min 59 s leaves one.
        return gameWentDirect
            && ranFor >= TimeSpan.Zero && ranFor < EarlyDropWindow;
    }

    /// The text that records a hint: "drop " followed by a roundtrip (UTC, ISO) timestamp.
    public static string HintText(DateTime utcNow) =>
        "drop " + utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// Whether a hint text is a FRESH drop — the exact form the launcher writes and reads, so the
    /// format lives in one place and is tested once.
    public static bool HintFresh(string? text, DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string t = text.Trim();
        if (!t.StartsWith("drop ", StringComparison.Ordinal)) return false;
        // RoundtripKind keeps the Z, so the parsed time comes back as UTC and is not shifted by
        // the local zone.
        if (!DateTime.TryParse(t[5..], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
            return false;
        var age = utcNow.ToUniversalTime() - when.ToUniversalTime();
        // A slightly negative age is clock noise; anything else in the future, or older than
        // HintLife, is not a fresh drop.
        return age > TimeSpan.FromMinutes(-1) && age < HintLife;
    }

    /// One automatic retry through the relay, bounded to a single attempt (the caller passes a
    /// latched flag).
    public static bool RetryThroughRelay(bool relayActive, bool relayReady, bool alreadyRetried) =>
        !relayActive && relayReady && !alreadyRetried;
}
