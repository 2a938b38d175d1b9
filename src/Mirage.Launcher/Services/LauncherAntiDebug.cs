using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Mirage.Launcher.Services;

/// <summary>[LG-01][LG-02] مصحح متصل بالمشغل، مُدار أو أصلي. فحص رخيص يجري كل 3 ثوان على خيط الواجهة.</summary>
public static class LauncherAntiDebug
{
    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(nint process, out bool present);

    public static bool IsDetected()
    {
        if (Debugger.IsAttached) return true;
        if (!OperatingSystem.IsWindows()) return false;
        return IsDebuggerPresent()
            || CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, out bool remote) && remote;
    }
}

/// <summary>[PG-01][PG-02] أدوات تصحيح أو مراقبة عمليات معروفة تعمل على الجهاز.</summary>
public static class ProcessGuard
{
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        "x64dbg", "x32dbg", "ollydbg", "windbg", "ida", "ida64", "idaq", "idaq64", "ghidra", "dnspy",
        "cheatengine", "cheatengine-x86_64", "cheatengine-i386", "procmon", "procmon64", "procexp", "procexp64",
        "processhacker", "systeminformer", "httpdebuggerui", "fiddler", "wireshark", "reclass.net",
    };

    public static bool IsDetected()
    {
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                try { if (Known.Contains(p.ProcessName)) return true; }
                catch (InvalidOperationException) { }
            }
        return false;
    }
}
