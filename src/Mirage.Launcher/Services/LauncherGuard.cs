using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Mirage.Launcher.Services;

/// <summary>
/// النواة الأصلية للمشغل: تُشحن داخل الملف التنفيذي، تُستخرج إلى ملف باسم عشوائي ثم تُحمَّل.
/// كل ما يطلبه المشغل منها يُحل بالاسم، والتصدير الغائب يعود null.
/// </summary>
public static class LauncherGuard
{
    /// <summary>The embedded resource that holds the native core.</summary>
    public const string ResourceName = "Mirage.Launcher.LauncherGuard.dll";

    private const byte HardwareBpFlag = 0x01;
    private const byte CheatEngineFlag = 0x02;
    /// <summary>What Check reports when the core lost its check export: the launcher stops.</summary>
    private const byte CoreDamagedFlag = 0x80;

    private delegate byte CheckDelegate();
    private delegate int HasPvpDelegate();
    private delegate int SelectGameDelegate(int mode);

    private static nint _core;
    private static bool? _hasPvp;

    /// <summary>Where the core was extracted; null before Init.</summary>
    public static string? ExtractedPath { get; private set; }

    /// <summary>Extracts and loads the native core; false when it can't.</summary>
    public static bool Init()
    {
        if (_core != 0) return true;
        try
        {
            using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (res is null) return false;
            // Eight random bytes name the file, as Housekeeping expects of the extracted core.
            var dir = Path.Combine(Path.GetTempPath(), "Mirage");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)) + ".dll");
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                res.CopyTo(file);
            ExtractedPath = path;
            return NativeLibrary.TryLoad(path, out _core);
        }
        catch (Exception ex)
        {
            AppLog.Write("[LG-04]", ex);
            return false;
        }
    }

    /// <summary>The named export as a delegate; null when the core or the export is missing.</summary>
    public static T? ResolveExport<T>(string name) where T : Delegate =>
        _core != 0 && NativeLibrary.TryGetExport(_core, name, out var fn) ? Marshal.GetDelegateForFunctionPointer<T>(fn) : null;

    /// <summary>The core's detection flags; 0 when nothing is wrong.</summary>
    public static byte Check() => ResolveExport<CheckDelegate>("Guard_Check") is { } check ? check() : CoreDamagedFlag;

    public static bool IsHardwareBpFlag(byte flag) => (flag & HardwareBpFlag) != 0;

    public static bool IsCheatEngineFlag(byte flag) => (flag & CheatEngineFlag) != 0;

    /// <summary>Whether this install has the PvP game; asked of the core once.</summary>
    public static bool HasPvpGame => _hasPvp ??= ResolveExport<HasPvpDelegate>("Guard_HasPvpGame") is { } has && has() != 0;

    /// <summary>Prepares the core for the chosen game; false when it can't.</summary>
    public static bool SelectGame(GameMode mode) =>
        ResolveExport<SelectGameDelegate>("Guard_SelectGame") is { } select && select(mode == GameMode.PvP ? 1 : 0) != 0;

    /// <summary>Writes whether the core extracted and loaded, and which exports it has, to selftest_extract.txt.</summary>
    public static void SelfTestExtract(string outDir)
    {
        var lines = new List<string> { "extract: " + (ExtractedPath is not null ? "ok" : "missing"), "load: " + (_core != 0 ? "ok" : "failed") };
        foreach (var name in new[] { "Guard_Check", "Guard_HasPvpGame", "Guard_SelectGame", "Attest_Run", "Attest_Cancel",
                     "Housekeeping_Run", "GameLauncher_Start", "GameLauncher_StartPlain", "GameLauncher_WaitAndCleanup",
                     "GameLauncher_GateHostFromArguments", "GameLauncher_OpenUrl", "OptionMco_Read", "OptionMco_Write",
                     "OptionMco_ReadExtras", "OptionMco_WriteExtras", "OptionSoundMco_Read", "OptionSoundMco_Write" })
            lines.Add(name + ": " + (_core != 0 && NativeLibrary.TryGetExport(_core, name, out _) ? "ok" : "missing"));
        try
        {
            Directory.CreateDirectory(outDir);
            File.WriteAllLines(Path.Combine(outDir, "selftest_extract.txt"), lines);
        }
        catch { }
    }

    /// <summary>
    /// Frees the core at exit, unless a game's wait is still inside it: then the process end
    /// releases it, and the extracted file stays for Housekeeping to remove on the next start.
    /// </summary>
    public static void Unload()
    {
        if (_core == 0 || GameLauncher.GamesWaiting > 0) return;
        NativeLibrary.Free(_core);
        _core = 0;
        try { if (ExtractedPath is not null) File.Delete(ExtractedPath); } catch { }
    }
}

/// <summary>[LG-10][LG-11] آخر مرة أكدت فيها النواة سلامة المشغل.</summary>
public static class RuntimeHealth
{
    private static long _lastGood = -1;

    public static void MarkGood() => Interlocked.Exchange(ref _lastGood, Environment.TickCount64);

    /// <summary>Seconds since the last good check; null before the first.</summary>
    public static int? AgeSeconds => Interlocked.Read(ref _lastGood) is var at and >= 0
        ? (int)Math.Min(int.MaxValue, (Environment.TickCount64 - at) / 1000)
        : null;
}
