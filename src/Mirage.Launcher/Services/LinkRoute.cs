using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Text.Json;
using Mirage.Core.Net;
using Mirage.Core.Security;

namespace Mirage.Launcher.Services;

/// <summary>
/// Whether this PC reaches the game servers directly or through the relay, decided afresh on
/// every launch.
/// </summary>
public static class LinkRoute
{
    public static readonly Uri RelayUrl = new("wss://relay.example/l/v1");

    private static readonly Uri StatusUrl = new("https://relay.example/l/v1/g/status");

    private const string GameRoute = "/l/v1/g";

    // The direct route is judged by whether this process's own TLS to the API endpoint can complete.
    // A TCP-connect check would pass when ISP blocks re-key a few seconds in, which is precisely the
    // failure this class exists to prevent, so the check must come after the handshake has been seen
    // to survive.
    private static readonly TimeSpan DirectBudget = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan GateBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Kept for the process lifetime, so once both flags are true the status URL is not asked again
    /// until restart.
    /// </summary>
    private static (bool Api, bool Game)? _serverReady;

    private static (bool Api, bool Game) ServerReady()
    {
        if (_serverReady is { } cached)
            return cached;

        // Timeout, HTTP error, bad JSON or a missing field all leave both flags false.
        var read = (Api: false, Game: false);
        try
        {
            using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            string raw = probe.GetStringAsync(StatusUrl).GetAwaiter().GetResult();
            using JsonDocument doc = JsonDocument.Parse(raw);
            JsonElement root = doc.RootElement;
            // Only the JSON number 1 counts; true, "1" or 2 read as not ready.
            read.Api = root.TryGetProperty("api_proxy", out JsonElement api)
                && api.ValueKind == JsonValueKind.Number
                && api.GetInt32() == 1;
            // The game route must appear as an exact string in the array; any other entry is
            // ignored.
            read.Game = root.TryGetProperty("game", out JsonElement game)
                && game.ValueKind == JsonValueKind.Array
                && game.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String && e.GetString() == GameRoute);
        }
        catch (Exception) { }

        // Only a fully positive answer is cached; anything less is asked again next time.
        if (read.Api && read.Game) _serverReady = read;
        return read;
    }

    public static bool GameOnRelay { get; private set; }

    /// <summary>
    /// These files sit beside the log, or in the temp folder when the log path has no directory.
    /// </summary>
    private static string RouteFile =>
        Path.Combine(Path.GetDirectoryName(AppLog.Path) ?? Path.GetTempPath(), "route.txt");

    private static string HintFile =>
        Path.Combine(Path.GetDirectoryName(AppLog.Path) ?? Path.GetTempPath(), "route-hint.txt");

    private static string AlwaysFile =>
        Path.Combine(Path.GetDirectoryName(AppLog.Path) ?? Path.GetTempPath(), "alt-connection.txt");

    public static bool LoadAlways()
    {
        // A missing file, any text but "on", or a read error all mean off.
        try { return File.Exists(AlwaysFile) && string.Equals(File.ReadAllText(AlwaysFile).Trim(), "on", StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    public static void SaveAlways(bool on)
    {
        try { File.WriteAllText(AlwaysFile, on ? "on" : "off"); }
        catch (Exception e) { AppLog.Write("[LK-09]", e); }
    }

    // A decision never outlives the launch it was made for: a stale one would otherwise steer
    // the next client through a route this same code already proved unreachable.
    private static void Forget()
    {
        try { File.Delete(RouteFile); } catch (Exception) { }
    }

    private static LinkRelay? _relay;
    private static bool _retried;

    /// <summary>
    /// Chooses the route for a game about to start and brings the relay up when the choice
    /// needs it.
    /// </summary>
    public static void ChooseForGame(LauncherConfig cfg, string gateHost)
    {
        try
        {
            // Read first, so the hint is consumed on this launch whatever the rules decide.
            bool hintedThisPc = ReadAndDropHint();
            (bool api, bool game) = ServerReady();
            LinkRouteRules.Choice choice = LinkRouteRules.ForGameStart(
                LoadAlways(),
                _relay is not null,
                api && game,
                hintedThisPc,
                () => DirectWorks(cfg) && GateWorks(gateHost, cfg.GatePorts.Take(2)));

            AppLog.Write("[LK-14] " + choice);
            // A relay already running is reused rather than started again.
            if (_relay is null && LinkRouteRules.UsesRelay(choice))
                Start(choice switch
                {
                    LinkRouteRules.Choice.RelayAfterDrop => "[LK-15]",
                    LinkRouteRules.Choice.RelaySwitch => "[LK-16]",
                    _ => "[LK-06]"
                });
        }
        catch (Exception e) { AppLog.Write("[LK-09]", e); }
    }

    public static bool SwitchForRetry(string code)
    {
        try
        {
            (bool api, bool game) = ServerReady();
            // _retried goes to the rules so they can refuse a second switch; it is set only after
            // they agree.
            if (!LinkRouteRules.RetryThroughRelay(_relay is not null, api && game, _retried))
                return false;

            _retried = true;
            Start(code);
            return true;
        }
        catch (Exception e)
        {
            AppLog.Write("[LK-09]", e);
            return false;
        }
    }

    /// <summary>
    /// Called after the game ends: a quick cut on a direct route means the route changed after
    /// the launcher looked, and the next launch should take the relay at once.
    /// </summary>
    public static void AfterGame(bool wentDirect, TimeSpan ranFor)
    {
        try
        {
            if (!LinkRouteRules.LeaveHint(wentDirect, ranFor)) return;
            // The hint stores the current UTC time so the next launch can judge its age.
            File.WriteAllText(HintFile, LinkRouteRules.HintText(DateTime.UtcNow));
            AppLog.Write("[LK-17]");
        }
        catch (Exception e) { AppLog.Write("[LK-09]", e); }
    }

    /// <summary>Consumed even when the hint is too old to act on: a stale hint must not live on.</summary>
    private static bool ReadAndDropHint()
    {
        try
        {
            if (!File.Exists(HintFile)) return false;

            // Freshness is judged before deletion; if the delete throws, the hint counts as not
            // fresh.
            bool fresh = LinkRouteRules.HintFresh(File.ReadAllText(HintFile), DateTime.UtcNow);
            File.Delete(HintFile);
            return fresh;
        }
        catch (Exception) { return false; }
    }

    // Every given gate port must answer, each with two attempts.
    private static bool GateWorks(string gateHost, IEnumerable<int> ports)
    {
        // With no gate host there is nothing to probe, and the check passes.
        if (string.IsNullOrEmpty(gateHost)) return true;
        foreach (int port in ports)
        {
            bool ok = false;
            // Each attempt gets its own 3 s budget, so one silent port costs up to 6 s.
            for (int attempt = 0; attempt < 2 && !ok; attempt++)
            {
                using var gate = new CancellationTokenSource(GateBudget);
                try
                {
                    using var tcp = new TcpClient();
                    tcp.ConnectAsync(gateHost, port, gate.Token).AsTask().GetAwaiter().GetResult();
                    ok = true;
                }
                catch (Exception) { }
            }
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Null whenever no relay is running, so callers can tell the direct route from the relay.
    /// </summary>
    public static string? RelayBase =>
        _relay is not null ? $"https://127.0.0.1:{_relay.Port}" : null;

    /// <summary>
    /// Re-decided on every launch: a decision carried over from the last one would keep steering
    /// traffic through a server that may have gone down in the meantime.
    /// </summary>
    public static void Decide(LauncherConfig cfg)
    {
        try
        {
            // Done first, so an exception later still leaves no earlier decision behind.
            Forget();

            // Chosen when the launcher option is on; otherwise this PC's own route is tried first.
            if (LoadAlways())
            {
                // The option picks the relay only when status reports the API route ready;
                // otherwise the direct check below still runs.
                if (ServerReady().Api)
                {
                    Start("[LK-06]");
                    return;
                }
                AppLog.Write("[LK-12]");
            }

            if (DirectWorks(cfg))
                AppLog.Write("[LK-04]");
            else if (ServerReady().Api)
                Start("[LK-03]");
            else
                AppLog.Write("[LK-12]");
        }
        catch (Exception e) { AppLog.Write("[LK-09]", e); }
    }

    private static void Start(string code)
    {
        // An existing relay is kept; the code is still logged, so each reason appears in the log.
        _relay ??= LinkRelay.Start(RelayUrl, why => AppLog.Write("[LK-05] " + why), null);
        AppLog.Write(code);
    }

    /// <summary>
    /// True only when a complete TLS handshake to the configured API endpoint succeeded.
    /// </summary>
    private static bool DirectWorks(LauncherConfig cfg)
    {
        var uri = new Uri(cfg.ConfiguredApiBaseUrl);
        // One 6 s budget covers both the TCP connect and the TLS handshake.
        using var budget = new CancellationTokenSource(DirectBudget);
        try
        {
            using var tcp = new TcpClient();
            tcp.ConnectAsync(uri.Host, uri.Port, budget.Token).AsTask().GetAwaiter().GetResult();
            // The validator checks the certificate against the pinned API certificates. Disposing
            // the SslStream also closes the TCP stream.
            using var ssl = new SslStream(tcp.GetStream(), false, CertificatePinning.CreateValidator(cfg.ApiCertificatePins));
            ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.Host }, budget.Token)
               .GetAwaiter().GetResult();
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Per-port loopback relays for the game process. Created on first use and kept for the
    /// launcher lifetime.
    /// </summary>
    private const string GameRelayPrefix = "wss://relay.example/l/v1/g/";

    private static readonly Dictionary<int, LinkRelay> GameRelays = new();

    public static void PrepareGame(string gateHost, IEnumerable<int> gatePorts)
    {
        // Reset first, so any early return or exception leaves it false.
        GameOnRelay = false;
        try
        {
            // Only an IPv4 literal gate gets a map. Clearing the variable stops the game
            // inheriting a map set on an earlier launch.
            if (_relay is null || !IPAddress.TryParse(gateHost, out IPAddress? gate)
                || gate.AddressFamily != AddressFamily.InterNetwork)
            {
                Environment.SetEnvironmentVariable("MIRAGE_LINK_MAP", null);
                return;
            }

            // A healthier API status is not a game-route contract. Keep the game on the base HTTPS
            // route until status explicitly promises the independent loopback route.
            if (!ServerReady().Game)
            {
                Environment.SetEnvironmentVariable("MIRAGE_LINK_MAP", null);
                AppLog.Write("[LK-13]");
                return;
            }

            var entries = new List<string>();
            lock (GameRelays)
            {
                // The anti-cheat channel port is added, and Distinct gives a port listed twice
                // only one relay.
                foreach (int port in gatePorts.Append(EacSession.ChannelPort).Distinct())
                {
                    if (!GameRelays.TryGetValue(port, out LinkRelay? relay))
                    {
                        int captured = port;
                        GameRelays[port] = relay = LinkRelay.Start(
                            new Uri(GameRelayPrefix + port),
                            why => AppLog.Write($"[LK-11] {captured} {why}"),
                            null);
                    }
                    entries.Add($"{port}={relay.Port}");
                }
            }
            Environment.SetEnvironmentVariable("MIRAGE_LINK_MAP",
                $"{gate};{string.Join(',', entries)}");
            GameOnRelay = true;
            AppLog.Write("[LK-10]");
        }
        catch (Exception e)
        {
            // Cleared so the game never starts with a half-built map.
            Environment.SetEnvironmentVariable("MIRAGE_LINK_MAP", null);
            AppLog.Write("[LK-09]", e);
        }
    }
}
