namespace Mirage.Core.Runtime;

/// <summary>
/// The decisions behind keeping the game's Visual C++ runtime present: when to run
/// Microsoft's redistributable installer, and how to read its exit code. The bundle
/// only ever goes forward to a newer build, and a machine that already carries a newer
/// one keeps what it has.
/// </summary>
public static class VcRuntimeRules
{
    /// <summary>The runtime files the game needs.</summary>
    public static readonly string[] Files = ["vcruntime140.dll", "msvcp140.dll"];

    /// <summary>
    /// The redistributable the launcher brings when this machine is behind.
    /// </summary>
    public const string DownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe";
    public const string InstallerFileName = "vc_redist.x86.exe";

    /// <summary>Quiet, with no UI and no restart: this runs as part of a launch whose
    /// result the user is watching.</summary>
    public const string InstallerArguments = "/install /quiet /norestart";

    // Exit codes of Microsoft's redistributable setup.
    public const int ExitNewerPresent = 1638;
    public const int ExitRestartStarted = 1641;
    public const int ExitRestartRequired = 3010;

    public enum ExitKind { Done, NewerPresent, RestartNeeded, Failed }

    /// <summary>3010 and 1641 are not failures: both need a restart. 1638 means a newer
    /// version is already present, so it is neither a failure nor a new install.
    /// Everything else is a failure.</summary>
    public static ExitKind InterpretExit(int code) => code switch
    {
        0 => ExitKind.Done,
        ExitNewerPresent => ExitKind.NewerPresent,
        ExitRestartStarted or ExitRestartRequired => ExitKind.RestartNeeded,
        _ => ExitKind.Failed,
    };

    /// <summary>What to do about the runtime: nothing, install the bundle, or refuse
    /// because nothing installable is at hand.</summary>
    public enum Need { None, Install, Refuse }

    /// <summary>
    /// A null version or a major of 0 both count as missing.
    /// </summary>
    public static bool IsMissing(Version? v) => v is null || v.Major == 0;

    /// <summary>Install when a runtime file is missing or older than the bundled version
    /// (an older bundle never replaces a newer one). Refuse when a file is missing and
    /// there is no bundled version to install.</summary>
    public static Need Decide(Version? vcruntime, Version? msvcp, Version? bundled)
    {
        // An unusable bundled version is treated as having no bundle at all.
        if (IsMissing(bundled)) bundled = null;
        // One missing file is enough: install when a bundle exists, otherwise refuse.
        if (IsMissing(vcruntime) || IsMissing(msvcp))
            return bundled is not null ? Need.Install : Need.Refuse;
        // The older file decides. With vcruntime 14.40, msvcp 14.38 and bundled 14.40, 14.38 <
        // 14.40 gives Install; equal versions give None.
        if (bundled is not null && Min(vcruntime!, msvcp!) < bundled) return Need.Install;
        return Need.None;
    }

    /// <summary>
    /// On equal versions either is fine; a is returned.
    /// </summary>
    internal static Version Min(Version a, Version b) => a <= b ? a : b;
}

/// <summary>
/// What the visible launch must do about the game's runtime. ExitCode is 0 wherever the installer
/// was not run or gave no exit code: Present, NoInstaller, OutdatedKept, TimedOut and
/// InstallerNotStarted.
/// </summary>
public sealed record VcRuntimeResult(VcRuntimeOutcome Outcome, int ExitCode = 0)
{
    /// <summary>True when the game may be started after this result.</summary>
    public bool MayPlay => Outcome is VcRuntimeOutcome.Present or VcRuntimeOutcome.Installed
        or VcRuntimeOutcome.AlreadyCurrent or VcRuntimeOutcome.OutdatedKept;

    public bool NeedsRestart => Outcome == VcRuntimeOutcome.RestartNeeded;
}
