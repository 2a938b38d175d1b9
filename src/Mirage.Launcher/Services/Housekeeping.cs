using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mirage.Launcher.Services;

/// <summary>
/// The launch's housekeeping pass: renames the old desktop shortcut, then hands the native
/// side the files to remove, the staged self-update name, the bootstrap details and the
/// desktop shortcut settings.
/// </summary>
public static class Housekeeping
{
    /// <summary>
    /// The fixed set removed every run, regardless of config.
    /// </summary>
    private static readonly string[] AlwaysRemove =
    [
        "launcher.log", "mirage-hook.txt", "mirage-session.txt",
        // Overlay state and diagnostics left over from earlier runs.
        "mirage-hook-crash.log", "mirage-overlay.txt", "mirage-hook-trace.txt",
        "mirage-names.txt", "mirage-labels.txt", "mirage-tableload.txt",
        // Leftover snapshot scripts and their outputs.
        "snapshot.ps1", "snap-before.bat", "snap-after.bat",
        "client-snapshot.txt", "client-changes.txt",
    ];

    /// <summary>
    /// Field order and types must match the native config struct exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeConfig
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string ClientDirectory;
        [MarshalAs(UnmanagedType.LPWStr)] public string SelfExeName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? StagedSelfUpdateName;
        public IntPtr ExtraObsoleteNames;
        public int ExtraObsoleteNamesCount;
        public int BootstrapRandomNameBytes;
        [MarshalAs(UnmanagedType.LPWStr)] public string? BootstrapExtractedPath;
        public int DesktopShortcutEnabled;
        [MarshalAs(UnmanagedType.LPWStr)] public string SelfExePath;
        [MarshalAs(UnmanagedType.LPWStr)] public string ServerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ShortcutMarkerPath;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EventCallback(int eventCode, IntPtr detail, IntPtr userData);

    private delegate void RunDelegate(ref NativeConfig cfg, EventCallback onEvent, IntPtr userData);

    private static RunDelegate? _run;

    private static bool _resolveAttempted;
    /// <summary>
    /// The marker file sits next to the launcher log.
    /// </summary>
    private static string ShortcutMarker => Path.Combine(Path.GetDirectoryName(AppLog.Path)!, "desktop-shortcut-created");

    private static void EnsureResolved()
    {
        if (_resolveAttempted) return;
        _run = LauncherGuard.ResolveExport<RunDelegate>("Housekeeping_Run");
        _resolveAttempted = true;
    }

    /// <summary>
    /// Called from native code during _run. For example, code 3 is logged as "[HK-03]".
    /// </summary>
    private static void OnNativeEvent(int eventCode, IntPtr detailPtr, IntPtr userData)
    {
        // Only the event code is logged, never the detail.
        AppLog.Write($"[HK-{eventCode:D2}]");
    }

    /// <summary>
    /// Renames the old Mirage.lnk shortcut to the current server's name. Runs before the native
    /// pass, so that pass then sees the current name. Every failure is swallowed: the next
    /// launch retries, and the worst case is an old-named but working shortcut.
    /// </summary>
    private static void RenameOldShortcut(LauncherConfig cfg)
    {
        if (!cfg.DesktopShortcut) return;
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop)) return;
            var oldPath = Path.Combine(desktop, "Mirage.lnk");
            var newPath = Path.Combine(desktop, cfg.ServerName.Trim() + ".lnk");
            // Skipped when the server name already gives "Mirage.lnk", when there is no old
            // shortcut, or when a shortcut with the new name exists, so nothing is ever
            // overwritten.
            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(oldPath) || File.Exists(newPath))
            {
                return;
            }
            File.Move(oldPath, newPath);
            AppLog.Write("[HK-16]");
        }
        catch (Exception ex)
        {
            AppLog.Write("[HK-17]", ex);
        }
    }

    public static void Run(LauncherConfig cfg)
    {
        EnsureResolved();
        if (_run == null)
        {
            AppLog.Write("[HK-14]");
            return;
        }

        RenameOldShortcut(cfg);

        // With no ProcessPath, both values are empty and no name is excluded as self.
        var self = Path.GetFileName(Environment.ProcessPath ?? "");
        var selfPath = Environment.ProcessPath ?? "";

        // GetFileName drops any directory part, so "sub\x.txt" becomes "x.txt". The running
        // executable and the staged update are never passed for removal, and duplicates are
        // compared case-insensitively.
        var obsoletes = cfg.ObsoleteFiles
            .Concat(AlwaysRemove)
            .Select(n => Path.GetFileName(n.Trim()))
            .Where(n => n.Length > 0 && !n.Equals(self, StringComparison.OrdinalIgnoreCase) &&
                        !n.Equals("Mirage.Launcher.new", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // ObsoleteFiles is used as an array of UTF-16 strings, matching the rest of the
        // launcher's marshaling of UTF-16 values. Native code never frees these allocations.
        var obsoletePointers = new IntPtr[obsoletes.Length];
        var obsoletePointerArray = IntPtr.Zero;
        try
        {
            for (var index = 0; index < obsoletes.Length; index++)
            {
                obsoletePointers[index] = Marshal.StringToHGlobalUni(obsoletes[index]);
            }
            // With no names, a null array pointer and a count of zero are passed.
            if (obsoletes.Length > 0)
            {
                obsoletePointerArray = Marshal.AllocHGlobal(IntPtr.Size * obsoletes.Length);
                Marshal.Copy(obsoletePointers, 0, obsoletePointerArray, obsoletes.Length);
            }

            var native = new NativeConfig
            {
                ClientDirectory = cfg.ClientDirectory,
                SelfExeName = self,
                StagedSelfUpdateName = "Mirage.Launcher.new",
                ExtraObsoleteNames = obsoletePointerArray,
                ExtraObsoleteNamesCount = obsoletes.Length,
                BootstrapRandomNameBytes = 8,
                BootstrapExtractedPath = LauncherGuard.ExtractedPath,
                DesktopShortcutEnabled = cfg.DesktopShortcut != false ? 1 : 0,
                SelfExePath = selfPath,
                ServerName = cfg.ServerName,
                ShortcutMarkerPath = ShortcutMarker,
            };

            // Hold a reference: a collected delegate would dangle the native function pointer.
            EventCallback callback = OnNativeEvent;
            _run(ref native, callback, IntPtr.Zero);
            GC.KeepAlive(callback);
        }
        catch (Exception ex)
        {
            AppLog.Write("[HK-15]", ex);
        }
        finally
        {
            // Slots the allocation loop never reached are still zero, so a partial allocation is
            // freed correctly.
            foreach (var pointer in obsoletePointers)
            {
                if (pointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pointer);
                }
            }
            if (obsoletePointerArray != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(obsoletePointerArray);
            }
        }
    }
}
