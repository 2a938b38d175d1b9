/*
 * Starts the game client through native exports and watches it until it exits. StartAsync and
 * StartPlainAsync each run a native start call on a pool thread. They turn its return code into an
 * exception or a Launch, then hand the process handle and token feed to the native wait on a
 * background task, which becomes Launch.Cleanup and runs the post-exit reporting. Both paths share
 * the _gamesRunning counter, raised before each wait task and lowered in its finally. Every public
 * entry calls EnsureResolved before reading any delegate field.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Mirage.Core.Runtime;

namespace Mirage.Launcher.Services;

public static class GameLauncher
{
    /// <summary>
    /// Cleanup finishes only after the game has exited and post-exit reporting is done; it is
    /// already complete when no process handle came back. TokenFeed is whatever
    /// SessionTokenFeed.AttachToActive returned and may be null.
    /// </summary>
    public sealed record Launch(Task Cleanup, SessionTokenFeed? TokenFeed);

    /// <summary>
    /// Field order, sizes and the Unicode charset must match the native struct exactly;
    /// LaunchExeName is an inline buffer of MAX_PATH chars, so resizing or reordering fields
    /// corrupts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeLaunchResult
    {
        public IntPtr ProcessHandle;
        public uint ProcessId;
        public IntPtr TokenFeed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
        public string LaunchExeName;
        public int JobAssigned;
        public int BugTrapConfirmed;
        /// <summary>
        /// Forwarded to EacSession, CrashReporter and LaunchValues, where the value 1 adds the
        /// anti-cheat environment values.
        /// </summary>
        public int EacMode;
        public int EacMoved;
    }

    private const int MAX_PATH = 260;
    /// <summary>
    /// Native return codes: 0 is success, 4 and 5 become EacStartException in StartAsync, and any
    /// other value becomes InvalidOperationException.
    /// </summary>
    private const int GL_START_OK = 0;
    private const int GL_START_EAC_SERVICE_FAILED = 4;
    private const int GL_START_EAC_FAILED = 5;
    private delegate int StartDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        [MarshalAs(UnmanagedType.LPWStr)] string gameExecutableName,
        [MarshalAs(UnmanagedType.LPWStr)] string gameArguments,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] gatePorts,
        int gatePortsCount,
        [MarshalAs(UnmanagedType.LPWStr)] string? sessionToken,
        out NativeLaunchResult outResult);

    private delegate int StartPlainDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        [MarshalAs(UnmanagedType.LPWStr)] string exeRelativePath,
        [MarshalAs(UnmanagedType.LPWStr)] string arguments,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] gatePorts,
        int gatePortsCount,
        [MarshalAs(UnmanagedType.LPWStr)] string? sessionToken,
        [MarshalAs(UnmanagedType.LPWStr)] string? gateHost,
        [MarshalAs(UnmanagedType.LPWStr)] string? apiBase,
        out NativeLaunchResult outResult);

    /// <summary>
    /// Blocks until the game process ends and returns its exit code, so it is only called from a
    /// background task.
    /// </summary>
    private delegate uint WaitAndCleanupDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDirectory,
        [MarshalAs(UnmanagedType.LPWStr)] string launchExeName,
        IntPtr process,
        IntPtr tokenFeed,
        [MarshalAs(UnmanagedType.LPWStr)] string logPath);

    private static StartDelegate? _start;
    private static StartPlainDelegate? _startPlain;
    private static WaitAndCleanupDelegate? _waitAndCleanup;
    // Reads the gate host out of the launch arguments, so the same parser decides both the
    // route prepare and the host handed to the native StartPlain.
    private static GateHostFromArgumentsDelegate? _gateHostFromArguments;
    private delegate bool GateHostFromArgumentsDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string gameArguments,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder outHost,
        int outHostCapacity);

    /// <summary>
    /// Set after all five lookups whether or not they succeeded, so a missing export is not looked
    /// up again and its delegate stays null; each caller checks for null.
    /// </summary>
    private static bool _resolveAttempted;

    /// <summary>Resolves the native exports on first use.</summary>
    private static void EnsureResolved()
    {
        if (_resolveAttempted) return;
        _start = LauncherGuard.ResolveExport<StartDelegate>("GameLauncher_Start");
        _startPlain = LauncherGuard.ResolveExport<StartPlainDelegate>("GameLauncher_StartPlain");
        _waitAndCleanup = LauncherGuard.ResolveExport<WaitAndCleanupDelegate>("GameLauncher_WaitAndCleanup");
        _gateHostFromArguments = LauncherGuard.ResolveExport<GateHostFromArgumentsDelegate>("GameLauncher_GateHostFromArguments");
        _openUrl = LauncherGuard.ResolveExport<OpenUrlDelegate>("GameLauncher_OpenUrl");
        _resolveAttempted = true;
    }

    public static async Task<Launch> StartAsync(LauncherConfig cfg, string? sessionToken = null, CancellationToken ct = default)
    {
        EnsureResolved();
        // Only these two are required here; a null _gateHostFromArguments just yields a null gate
        // host.
        if (_start == null || _waitAndCleanup == null)
        {
            throw new InvalidOperationException("GameLauncher native exports are unavailable. See launcher.log.");
        }
        // Ports go to native code as a UTF-16 string array with the count passed separately.
        var gatePorts = cfg.GatePorts.Select(p => p.ToString()).ToArray();

        // Marked before spawning so only the hook log written by this run is read afterwards.
        long hookLogOffset = CrashReporter.HookLogLength(cfg.ClientDirectory);
        // Taken before the spawn so PublishIfWine can tell the game's processes from ones that
        // already existed.
        var processesBefore = LaunchEnvPublisher.SnapshotIfWine();
        LinkRoute.PrepareGame(GateHostFromArguments(cfg.GameArguments), cfg.GatePorts);
        // Read now, before the game runs, and handed to LinkRoute.AfterGame on exit.
        bool wentDirect = !LinkRoute.GameOnRelay;

        // The token only stops the task from starting; once the native start call is running, it
        // is not interrupted.
        var (rc, result) = await Task.Run(() =>
        {
            int code = _start(cfg.ClientDirectory, cfg.GameExecutable, cfg.GameArguments,
                gatePorts, gatePorts.Length, sessionToken, out var r);
            return (code, r);
        }, ct).ConfigureAwait(false);

        if (rc == GL_START_EAC_SERVICE_FAILED || rc == GL_START_EAC_FAILED)
        {
            throw new EacStartException(rc == GL_START_EAC_SERVICE_FAILED, result.EacMode);
        }
        if (rc != GL_START_OK)
        {
            throw new InvalidOperationException($"GameLauncher_Start failed (code {rc}) starting {cfg.GameExecutable}. See launcher.log.");
        }
        // A successful code with no handle returns a finished Launch and skips publishing, the
        // counter, the wait and all reporting.
        if (result.ProcessHandle == IntPtr.Zero)
        {
            return new Launch(Task.CompletedTask, null);
        }

        var tokenFeed = SessionTokenFeed.AttachToActive(result.TokenFeed != IntPtr.Zero, sessionToken ?? string.Empty);

        // Published for the spawned game only when running under Wine.
        var launchEnv = LaunchEnvPublisher.PublishIfWine(
            result.ProcessId,
            result.LaunchExeName,
            processesBefore,
            LaunchValues(cfg, sessionToken, gatePorts, tokenFeed?.MapName, result.EacMode),
            code => { AppLog.Write(code); });
        AppLog.Write("[GL-03]");
        EacSession.ReportLaunch(result.EacMode, result.EacMoved);

        // The single start time for the durations given to EacSession, LinkRoute and CrashReporter
        // after exit.
        var launchedAt = DateTime.UtcNow;
        // Raised before the task exists so GamesWaiting already counts this game; the finally
        // always balances it.
        Interlocked.Increment(ref _gamesRunning);

        var waitTask = Task.Run(() =>
        {
            try
            {
                // Occupies this pool thread for the whole lifetime of the game.
                uint exitCode = _waitAndCleanup(cfg.ClientDirectory, result.LaunchExeName, result.ProcessHandle, result.TokenFeed, AppLog.Path);
                AppLog.Write("[GL-04]");
                EacSession.ReportExit(result.EacMode, exitCode, DateTime.UtcNow - launchedAt);
                LinkRoute.AfterGame(wentDirect, DateTime.UtcNow - launchedAt);
                // Reports the feed's latest token when a feed exists, otherwise the token the
                // launch started with.
                CrashReporter.OnGameExited(cfg, exitCode, DateTime.UtcNow - launchedAt, hookLogOffset,
                    result.EacMode, tokenFeed?.Current ?? sessionToken, false, false, result.LaunchExeName);
            }
            catch (Exception ex)
            {
                AppLog.Write("[GL-01]", ex);
            }
            finally
            {
                launchEnv?.Dispose();
                // Only the last game to finish removes the hook log: with two games running, the
                // first exit takes the count from 2 to 1 and keeps the log, and the second takes
                // it to 0 and removes it.
                if (Interlocked.Decrement(ref _gamesRunning) == 0)
                {
                    CrashReporter.RemoveHookLog(cfg.ClientDirectory);
                }
            }
        });

        return new Launch(waitTask, tokenFeed);
    }

    /// <summary>
    /// Builds the name/value pairs that PublishIfWine exposes to the game; values may be null.
    /// </summary>
    private static List<KeyValuePair<string, string?>> LaunchValues(
        LauncherConfig cfg,
        string? sessionToken,
        string[] gatePorts,
        string? sessionMap,
        int eacMode)
    {
        var values = new List<KeyValuePair<string, string?>>();
        // The session group needs both a non-empty token and at least one port; ports 5000 and
        // 5001 become "5000,5001".
        if (!string.IsNullOrEmpty(sessionToken) && gatePorts.Length > 0)
        {
            values.Add(new KeyValuePair<string, string?>("MIRAGE_SESSION", sessionToken));
            values.Add(new KeyValuePair<string, string?>("MIRAGE_GATE_PORTS", string.Join(",", gatePorts)));
            values.Add(new KeyValuePair<string, string?>("MIRAGE_SESSION_MAP", sessionMap));
            values.Add(new KeyValuePair<string, string?>("MIRAGE_GATE_HOST", GateHostFromArguments(cfg.GameArguments)));
        }
        // The anti-cheat values are passed on from the launcher's own environment.
        if (eacMode == 1)
        {
            // A variable not set in the launcher's environment is added with a null value.
            foreach (var name in new[] { "MIRAGE_EAC", "MIRAGE_EAC_PORT", "MIRAGE_EOS_TOKEN", "MIRAGE_EOS_LOGIN" })
            {
                values.Add(new KeyValuePair<string, string?>(name, Environment.GetEnvironmentVariable(name)));
            }
        }

        return values;
    }

    // The number of games whose wait has not finished yet; the hook log is removed once it
    // drops back to zero.
    private static int _gamesRunning;

    /// <summary>Games whose wait may still be inside the native core.</summary>
    internal static int GamesWaiting => Volatile.Read(ref _gamesRunning);

    /// <summary>
    /// Launches the client through the native StartPlain export. The wait and the post-exit
    /// checks run on a background thread, the same pattern StartAsync uses.
    /// </summary>
    public static async Task<Launch> StartPlainAsync(
        LauncherConfig cfg,
        string clientDirectory,
        string exeRelativePath,
        string arguments,
        GameMode mode,
        string? sessionToken = null,
        CancellationToken ct = default,
        Action<NewClientHealth.Verdict>? onEnded = null)
    {
        EnsureResolved();
        if (_startPlain == null || _waitAndCleanup == null)
        {
            // Unlike StartAsync, this path has no anti-cheat codes, Wine publishing or route
            // prepare, and a missing process handle is an error rather than an early return.
            throw new InvalidOperationException("GameLauncher_StartPlain is unavailable (an older LauncherGuard?). See launcher.log.");
        }
        var gatePorts = cfg.GatePorts.Select(p => p.ToString()).ToArray();
        // Resolved once here and passed to the native start as the gateHost argument.
        var gateHost = GateHostFromArguments(cfg.GameArguments);

        var (rc, result) = await Task.Run(() =>
        {
            int code = _startPlain(clientDirectory, exeRelativePath, arguments, gatePorts, gatePorts.Length,
                sessionToken, gateHost, cfg.ApiBaseUrl, out var r);
            return (code, r);
        }, ct).ConfigureAwait(false);

        if (rc != GL_START_OK || result.ProcessHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException($"GameLauncher_StartPlain failed (code {rc}) starting {exeRelativePath}. See launcher.log.");
        }
        AppLog.Write("[GL-03]");

        var launchedAt = DateTime.UtcNow;

        var tokenFeed = SessionTokenFeed.AttachToActive(result.TokenFeed != IntPtr.Zero, sessionToken ?? string.Empty);

        // This path only lowers the counter on exit and never removes the hook log itself.
        Interlocked.Increment(ref _gamesRunning);
        var waitTask = Task.Run(() =>
        {
            try
            {
                // Replaces a null exe name with an empty string before marshaling.
                uint exitCode = _waitAndCleanup(clientDirectory, result.LaunchExeName ?? "", result.ProcessHandle, result.TokenFeed, AppLog.Path);
                AppLog.Write("[GL-04]");
                var duration = DateTime.UtcNow - launchedAt;
                // The health verdict is read from the client log only after the wait returns; a
                // PortraitGap verdict sets the crash-report flag.
                var health = NewClientCheck.AfterExit(NewClient.LogPath);
                CrashReporter.OnNewClientExited(cfg, exitCode, duration, tokenFeed?.Current ?? sessionToken,
                    NewClient.LogPath, mode, health == NewClientHealth.Verdict.PortraitGap);
                // Runs on the worker thread, after reporting, and is skipped if anything earlier
                // in the try throws.
                onEnded?.Invoke(health);
            }
            catch (Exception ex)
            {
                AppLog.Write("[GL-01]", ex);
            }
            finally
            {
                Interlocked.Decrement(ref _gamesRunning);
            }
        });

        return new Launch(waitTask, tokenFeed);
    }

    /// <summary>Opens a url through the native export. Best-effort: a failure is only logged.</summary>
    public static void OpenUrl(string url)
    {
        EnsureResolved();
        // Does nothing when the export is missing; the native bool result is ignored.
        try { _openUrl?.Invoke(url); }
        catch (Exception ex) { AppLog.Write("[GL-02]", ex); }
    }

    private static OpenUrlDelegate? _openUrl;
    private delegate bool OpenUrlDelegate([MarshalAs(UnmanagedType.LPWStr)] string url);

    /// <summary>The gate host from the session's launch arguments — the one place the native
    /// StartPlain and the route prepare agree on. Null when the export couldn't resolve or
    /// found no host.</summary>
    internal static string? GateHostFromArguments(string gameArguments)
    {
        EnsureResolved();
        if (_gateHostFromArguments == null)
        {
            return null;
        }
        // Its capacity of 64 is passed as the buffer size the native side may fill; a false return
        // gives null.
        var host = new StringBuilder(64);
        return _gateHostFromArguments(gameArguments, host, host.Capacity) ? host.ToString() : null;
    }
}
