using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Mirage.Browser;

internal readonly record struct BrowserWindow(
    long Handle,
    int ProcessId,
    uint Dpi,
    Mirage.Core.ScreenRect Client,
    bool Moving)
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int size);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint window, ref Point point);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint thread, ref GuiInfo info);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeout(
        nint window, uint message, nuint wParam, nint lParam,
        uint flags, uint timeout, out nint result);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(
        nint window, int attribute, out int value, int size);

    [DllImport("kernel32.dll")]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public static BrowserWindow? Foreground()
    {
        using var pixels = new PixelScope();

        nint window = GetForegroundWindow();
        // Only a visible, non-minimized top-level window qualifies; GetAncestor with flag 2 must
        // return the window itself, and GetWindow with command 4 must report no owner.
        if (window == 0 || !IsWindowVisible(window) || IsIconic(window) ||
            GetAncestor(window, 2) != window || GetWindow(window, 4) != 0)
            return null;

        // A cloaked window is still reported as visible, so a nonzero cloak value rejects it. If
        // the DWM query itself fails, the window is kept.
        if (DwmGetWindowAttribute(window, 14, out int cloaked, sizeof(int)) == 0 &&
            cloaked != 0)
            return null;

        var name = new StringBuilder(80);
        if (GetClassName(window, name, name.Capacity) == 0 ||
            name.ToString() != "Chrome_WidgetWin_1")
            return null;

        uint thread = GetWindowThreadProcessId(window, out uint processId);
        // The process id is later cast to int, so ids above int.MaxValue and zero are rejected
        // before the cast.
        if (processId > int.MaxValue || processId == 0) return null;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            if (process.ProcessName is not ("chrome" or "msedge")) return null;
        }
        catch { return null; }

        // The GUI thread info call fails unless Size is set to the struct's marshaled size first.
        var info = new GuiInfo { Size = (uint)Marshal.SizeOf<GuiInfo>() };
        // Any of the thread flag bits in 28 rejects the window, as does a failed client-rect read.
        if (!GetGUIThreadInfo(thread, ref info) ||
            (info.Flags & 28) != 0 ||
            !GetClientRect(window, out var rect))
            return null;

        var origin = new Point();
        uint dpi = GetDpiForWindow(window);
        // The client rectangle is client-relative, so only Right and Bottom carry the size.
        // ClientToScreen turns the zero origin into its screen position. Clients narrower or
        // shorter than 4 pixels are rejected.
        if (dpi == 0 || !ClientToScreen(window, ref origin) ||
            rect.Right < 4 || rect.Bottom < 4)
            return null;

        return new BrowserWindow(
            window,
            (int)processId,
            dpi,
            new Mirage.Core.ScreenRect(origin.X, origin.Y, rect.Right, rect.Bottom),
            IsMoving(window, info));
    }

    /// <summary>
    /// Makes the calling thread use the DPI awareness context -4 until disposed, so window sizes
    /// and positions come back in physical pixels. Dispose restores the previous context only if
    /// the switch returned one.
    /// </summary>
    public readonly struct PixelScope : IDisposable
    {
        private readonly nint _previous;

        public PixelScope() => _previous = SetThreadDpiAwarenessContext(-4);

        public void Dispose()
        {
            if (_previous != 0) SetThreadDpiAwarenessContext(_previous);
        }
    }

    /// <summary>
    /// Compares identity, DPI and client size only, not position. A pure move therefore still
    /// counts as the same layout.
    /// </summary>
    public bool SameLayout(BrowserWindow other) =>
        Handle == other.Handle && ProcessId == other.ProcessId && Dpi == other.Dpi &&
        Client.Width == other.Client.Width && Client.Height == other.Client.Height;

    public bool Matches(BrowserFrame frame) =>
        Handle == frame.Window && ProcessId == frame.ProcessId && Dpi == frame.Dpi &&
        Client.Width == frame.Client.Width && Client.Height == frame.Client.Height;

    /// <summary>
    /// Reads system metrics 76 to 79 as the desktop rectangle, passed as x, y, width and height.
    /// </summary>
    public static Mirage.Core.ScreenRect Desktop => new(
        GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));

    private static bool IsMoving(nint window, GuiInfo info)
    {
        // The thread's move/size flag together with this window as the move-size target means the
        // window is being dragged or resized.
        if ((info.Flags & 2) != 0 && info.MoveSize == window) return true;
        // Otherwise it counts as moving only while a descendant of this window holds capture, the
        // left mouse button is down, and the cursor sits on a hit-test result of 2.
        if (info.Capture == 0 || GetAncestor(info.Capture, 2) != window ||
            (GetAsyncKeyState(1) & 0x8000) == 0 ||
            !GetCursorPos(out var cursor))
            return false;
        // Packs screen coordinates as two 16-bit words. Negative positions on left or upper
        // monitors survive because each value is truncated to a ushort before shifting.
        nint lParam = unchecked((nint)(ushort)cursor.X | ((nint)(ushort)cursor.Y << 16));
        const uint WmNchittest = 0x0084;
        const uint SmtoAbortIfHung = 0x0002;
        // Uses a 25 ms timeout with abort-if-hung, so a hung browser thread returns false here
        // instead of blocking.
        return SendMessageTimeout(window, WmNchittest, 0, lParam, SmtoAbortIfHung, 25, out nint hit) != 0 &&
            hit == 2;
    }

    /// <summary>
    /// Walks a process snapshot to find the parent of the given id. Returns 0 when the snapshot
    /// fails or the id is not found.
    /// </summary>
    public static int ParentProcessId(int id)
    {
        const uint ProcessMask = 0x00000002;
        nint snapshot = CreateToolhelp32Snapshot(ProcessMask, 0);
        if (snapshot == new nint(-1)) return 0;
        try
        {
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            if (Process32First(snapshot, ref entry))
                do
                {
                    if (entry.Id == unchecked((uint)id))
                        return unchecked((int)entry.ParentId);
                }
                while (Process32Next(snapshot, ref entry));
            return 0;
        }
        finally { CloseHandle(snapshot); }
    }

    private struct GuiInfo
    {
        public uint Size, Flags;
        public nint Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public Rect CaretRect;
    }

    private struct Point { public int X, Y; }

    /// <summary>
    /// Field order and the 260-character name buffer must match the native wide-character process
    /// entry layout, or the Next call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, Id;
        public nuint DefaultHeap;
        public uint ModuleId, Threads, ParentId;
        public int Priority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Exe;
    }

    private struct Rect { public int Left, Top, Right, Bottom; }
}
