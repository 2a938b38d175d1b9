using System.Runtime.InteropServices;
using Mirage.Core;

namespace Mirage.Services;

/// <summary>Liest die angeschlossenen Bildschirme in physischen Pixeln.</summary>
internal static class DisplayService
{
    /// <summary>
    /// Callback shape for EnumDisplayMonitors; the rect argument is not used.
    /// </summary>
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref OverlayNative.Rect rect, nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public uint Size;
        public OverlayNative.Rect Monitor;
        public OverlayNative.Rect Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    private const uint MonitorInfoPrimary = 1;

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    public static IReadOnlyList<DisplayInfo> GetDisplays()
    {
        var displays = new List<DisplayInfo>();
        // Per-monitor awareness for the call, so every monitor reports physical pixels.
        var previous = OverlayNative.SetThreadDpiAwarenessContext(OverlayNative.DpiAwarenessContextPerMonitorAwareV2);
        try
        {
            MonitorEnumProc proc = (nint monitor, nint hdc, ref OverlayNative.Rect rect, nint data) =>
            {
                // GetMonitorInfo requires Size set to the full struct size, including the
                // 32-character device name.
                var info = new MonitorInfoEx { Size = (uint)Marshal.SizeOf<MonitorInfoEx>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    var r = info.Monitor;
                    // Names are numbered in enumeration order before sorting, so "Bildschirm 1"
                    // need not be the primary.
                    displays.Add(new DisplayInfo($"Bildschirm {displays.Count + 1}",
                        new ScreenRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), (info.Flags & MonitorInfoPrimary) != 0));
                }
                // Returning true continues the enumeration.
                return true;
            };
            if (!EnumDisplayMonitors(0, 0, proc, 0))
                throw new InvalidOperationException("Die Bildschirme konnten nicht gelesen werden.");
            // Keeps the delegate reachable until the native enumeration has returned.
            GC.KeepAlive(proc);
        }
        finally
        {
            // 0 means the context could not be set, so there is nothing to restore.
            if (previous != 0) OverlayNative.SetThreadDpiAwarenessContext(previous);
        }
        // The primary display comes first, the rest from left to right.
        return displays.OrderByDescending(d => d.IsPrimary).ThenBy(d => d.Bounds.X).ThenBy(d => d.Bounds.Y).ToList();
    }
}
