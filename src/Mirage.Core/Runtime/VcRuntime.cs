using System.Diagnostics;

namespace Mirage.Core.Runtime;

// what came of checking for the visual c++ 2015 - 2022 runtime and, where needed, running its
// bundled installer
public enum VcRuntimeOutcome
{
    Present,
    Installed,
    RestartNeeded,
    AlreadyCurrent,
    OutdatedKept,
    TimedOut,
    InstallerFailed,
    InstallerNotStarted,
    Refused,
    NoInstaller,
}

// looks at the visual c++ 2015 - 2022 runtime in the system folder, and runs the bundled installer
// when it is missing or older than that installer. the installer raises itself if it has to; this
// program does not. a runtime that is only outdated is offered once per bundled installer version,
// so a player who keeps it is not asked again on every start
public sealed class VcRuntimeSetup
{
    private readonly string _systemDir;
    private readonly string _installerPath;
    private readonly string _markerPath;
    /// <summary>
    /// given a file path; what it gives back goes through Normalize, so a version that counts as
    /// missing is handled as no version at all.
    /// </summary>
    private readonly Func<string, Version?> _readVersion;
    private readonly TimeSpan _timeout;
    private readonly Func<CancellationToken, Task<int>> _runInstaller;

    // runInstaller lets a test stand in for the real installer
    public VcRuntimeSetup(string systemDir, string installerPath, string markerPath,
        Func<string, Version?> readVersion, TimeSpan? timeout = null,
        Func<CancellationToken, Task<int>>? runInstaller = null)
    {
        _systemDir = systemDir;
        _installerPath = installerPath;
        _markerPath = markerPath;
        _readVersion = readVersion;
        // with no timeout given, the installer is waited on for five minutes.
        _timeout = timeout ?? TimeSpan.FromMinutes(5);
        _runInstaller = runInstaller ?? RunInstallerAsync;
    }

    // onInstalling runs just before the installer starts, so the player can be told why a
    // prompt may be about to appear
    public async Task<VcRuntimeResult> EnsureAsync(Action? onInstalling = null, CancellationToken ct = default)
    {
        var (vc, cp) = ReadInstalled();
        var bundled = File.Exists(_installerPath) ? Normalize(_readVersion(_installerPath)) : null;
        var need = VcRuntimeRules.Decide(vc, cp, bundled);
        if (need == VcRuntimeRules.Need.None) return new(VcRuntimeOutcome.Present, 0);
        if (need == VcRuntimeRules.Need.Refuse) return new(VcRuntimeOutcome.NoInstaller, 0);
        // a missing runtime is always offered again; an outdated one only once per bundled version
        var wasMissing = VcRuntimeRules.IsMissing(vc) || VcRuntimeRules.IsMissing(cp);
        if (!wasMissing && TriedAlready(bundled)) return new(VcRuntimeOutcome.OutdatedKept, 0);

        onInstalling?.Invoke();
        int exit;
        try
        {
            exit = await _runInstaller(ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new(VcRuntimeOutcome.TimedOut, 0);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
            or InvalidOperationException)
        {
            // the installer could not be started at all
            return new(VcRuntimeOutcome.InstallerNotStarted, 0);
        }

        // an outdated runtime has now been offered for this bundled version
        if (!wasMissing) WriteMarker(bundled);
        // the runtime files are read again, so the outcome rests on what is on disk and not only
        // on the exit code.
        var (vcAfter, cpAfter) = ReadInstalled();
        var installedNow = !VcRuntimeRules.IsMissing(vcAfter) && !VcRuntimeRules.IsMissing(cpAfter);
        var acceptable = VcRuntimeRules.InterpretExit(exit);
        if (installedNow)
        {
            // where nothing was there, the whole set now is
            if (wasMissing)
                return new(acceptable == VcRuntimeRules.ExitKind.RestartNeeded
                    ? VcRuntimeOutcome.RestartNeeded : VcRuntimeOutcome.Installed, exit);
            var improved = VcRuntimeRules.Min(vcAfter, cpAfter) > VcRuntimeRules.Min(vc, cp);
            // where there was something, only a raised version counts as installed
            return new(improved ? VcRuntimeOutcome.Installed : VcRuntimeOutcome.AlreadyCurrent, exit);
        }

        // the installer ran but the runtime is still missing: either it failed, or it ended
        // without putting the runtime in
        return new(acceptable == VcRuntimeRules.ExitKind.Failed
            ? VcRuntimeOutcome.InstallerFailed : VcRuntimeOutcome.Refused, exit);
    }

    /// <summary>
    /// both runtime files must be present for the runtime to count as installed afterwards.
    /// </summary>
    private (Version? VcRuntime, Version? Msvcp) ReadInstalled() =>
        (Normalize(_readVersion(Path.Combine(_systemDir, VcRuntimeRules.Files[0]))),
         Normalize(_readVersion(Path.Combine(_systemDir, VcRuntimeRules.Files[1]))));

    // a version that counts as missing becomes no version at all
    private static Version? Normalize(Version? v) => VcRuntimeRules.IsMissing(v) ? null : v;

    // runs the bundled installer quietly and without a restart, and gives back its exit code
    private async Task<int> RunInstallerAsync(CancellationToken ct)
    {
        var psi = new ProcessStartInfo(_installerPath, VcRuntimeRules.InstallerArguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(_installerPath) ?? ""
        };
        // this exception is caught in EnsureAsync and becomes InstallerNotStarted.
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("the installer did not start");
        // a process that never finishes is not awaited forever, whether this program
        // is closed or not: the timeout matters precisely when the player is waiting
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // the wait stops on whichever comes first, the caller's token or this timer.
        timeout.CancelAfter(_timeout);
        try { await proc.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException(); }
        return proc.ExitCode;
    }

    // true when an outdated runtime was already offered for this bundled version; a marker that
    // cannot be read counts as not offered
    private bool TriedAlready(Version? bundled)
    {
        try
        {
            // the marker holds the bundled version as text, so a newer bundled installer makes the
            // check false and the player is asked again.
            return File.Exists(_markerPath)
                && File.ReadAllText(_markerPath).Trim() == bundled!.ToString();
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    // a marker that cannot be written only means the player may be asked again
    private void WriteMarker(Version? bundled)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
            File.WriteAllText(_markerPath, bundled!.ToString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
