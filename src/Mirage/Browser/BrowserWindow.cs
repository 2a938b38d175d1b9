/*
 * Decides whether the foreground window is a usable Chrome or Edge browser window and captures its
 * handle, process id, DPI and client area in physical screen pixels. Foreground runs a chain of
 * Win32 checks inside a PixelScope and returns null at the first one that fails; GetGUIThreadInfo
 * then rejects modal or transient thread states, and IsMoving flags a window that is being dragged
 * or sized. SameLayout and Matches compare identity, DPI and client size but not position.
 * ParentProcessId walks a process snapshot, while Desktop and OnDesktop clip rectangles to the
 * desktop bounds.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Mirage.Core;

namespace Mirage.Browser;

internal readonly record struct BrowserWindow(
    long Handle,
    int ProcessId,
    uint Dpi,
    ScreenRect Client,
    bool Moving)
{
    private struct Point
    {
        public int X;
        public int Y;
    }

    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Size must be set to the marshalled size of this struct before GetGUIThreadInfo is called, as
    /// Foreground does.
    /// </summary>
    private struct GuiInfo
    {
        public uint Size;
        public uint Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public Rect CaretRect;
    }

    /// <summary>
    /// Unicode layout for Process32FirstW/NextW; Exe is a fixed buffer of 260 characters, and Size
    /// must be filled in before the first call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint Id;
        public nuint DefaultHeap;
        public uint ModuleId;
        public uint Threads;
        public uint ParentId;
        public int Priority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Exe;
    }

    private const uint GetAncestorRoot = 2;
    private const uint GetWindowOwnerCommand = 4;
    private const int DwmCloakedAttribute = 14;
    private const string ChromeClassName = "Chrome_WidgetWin_1";
    private const uint ModalOrTransientFlags = 28;
    private const uint GuiInMoveSize = 2;
    private const int MinimumClientPixels = 4;
    private const int VkLeftButton = 1;
    private const uint WmNcHitTest = 0x84;
    private const uint SmtoAbortIfHung = 2;
    private const uint HitTestTimeout = 25;
    private const nint HtCaption = 2;
    private const uint SnapshotProcesses = 2;
    private const nint DpiAwarenessContextPerMonitorAwareV2 = -4;

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int size);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    private static extern bool ClientToScreen(IntPtr window, ref Point point);

    [DllImport("user32.dll", EntryPoint = "GetGUIThreadInfo")]
    private static extern bool GetGUIThreadInfo(uint thread, ref GuiInfo info);

    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeout")]
    private static extern IntPtr SendMessageTimeout(
        IntPtr window,
        uint message,
        nuint wParam,
        nint lParam,
        uint flags,
        uint timeout,
        out IntPtr result);

    [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

    /// <summary>
    /// Read fresh on every access, so it follows display changes; the arguments are x, y, width and
    /// height, matching how OnDesktop builds its result.
    /// </summary>
    public static ScreenRect Desktop => new(
        GetSystemMetrics(76),
        GetSystemMetrics(77),
        GetSystemMetrics(78),
        GetSystemMetrics(79));

    /// <summary>
    /// The part of the rectangle (left, top, right, bottom) that lies on the desktop; null when
    /// less than 4 px of it is left in either direction.
    /// </summary>
    public static ScreenRect? OnDesktop(ScreenRect desktop, int left, int top, int right, int bottom)
    {
        left = Math.Max(left, desktop.X);
        top = Math.Max(top, desktop.Y);
        right = Math.Min(right, desktop.Right);
        bottom = Math.Min(bottom, desktop.Bottom);
        // Example with desktop (0, 0, 1920, 1080) and rectangle (-10, 100, 300, 1200): it clips to
        // left 0, top 100, right 300, bottom 1080 and yields ScreenRect(0, 100, 300, 980); a
        // rectangle from x 2000 to 2100 clips to width -80 and yields null.
        return right - left >= 4 && bottom - top >= 4 ? new ScreenRect(left, top, right - left, bottom - top) : null;
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(
        IntPtr window,
        int attribute,
        out int value,
        int size);

    [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot")]
    private static extern IntPtr CreateToolhelp32Snapshot(
        uint flags,
        uint processId);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(
        IntPtr snapshot,
        ref ProcessEntry entry);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(
        IntPtr snapshot,
        ref ProcessEntry entry);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Puts the calling thread into per-monitor-aware-v2 mode so that coordinates come back in
    /// physical pixels, and restores the earlier context on Dispose; a zero previous context (a
    /// failed switch or a default instance) restores nothing.
    /// </summary>
    public readonly struct PixelScope : IDisposable
    {
        private readonly nint _previous;

        public PixelScope() => _previous = SetThreadDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);

        public void Dispose()
        {
            if (_previous != 0)
                SetThreadDpiAwarenessContext(_previous);
        }
    }

    public static BrowserWindow? Foreground()
    {
        // The scope spans every call below, including GetCursorPos in IsMoving, so the client
        // rectangle, the origin and the cursor share one pixel space.
        using var pixels = new PixelScope();
        var window = GetForegroundWindow();
        // Only a visible, non-minimized root window without an owner passes, which excludes
        // dialogs and owned popups.
        if (window == 0 || !IsWindowVisible(window) || IsIconic(window) ||
            GetAncestor(window, GetAncestorRoot) != window ||
            GetWindow(window, GetWindowOwnerCommand) != 0)
            return null;

        // Cloaked Chrome shells can be topmost while not interactive.
        if (DwmGetWindowAttribute(window, DwmCloakedAttribute, out int cloaked,
            sizeof(int)) == 0 && cloaked != 0)
            return null;

        // Explicit allowlist: never observe Electron browsers, Firefox,
        // VS Code and every other shell that deliberately exposes this shape.
        var className = new StringBuilder(80);
        // A zero return means the lookup failed; the comparison is exact and case-sensitive.
        if (GetClassName(window, className, className.Capacity) == 0 ||
            className.ToString() != ChromeClassName)
            return null;
        // The thread id is kept for GetGUIThreadInfo; a pid of 0 or one beyond int range is
        // rejected before the checked cast.
        uint thread = GetWindowThreadProcessId(window, out uint pid);
        if (pid > int.MaxValue || pid == 0)
            return null;
        try {
            // ProcessName has no extension; any exception, for example from a process that has
            // already exited, lands in the catch and counts as no browser.
            using var process = Process.GetProcessById(checked((int)pid));
            if (process.ProcessName is not ("chrome" or "msedge"))
                return null;
        } catch {
            return null;
        }

        var gui = new GuiInfo { Size = (uint)Marshal.SizeOf<GuiInfo>() };
        // Any bit of ModalOrTransientFlags set in the thread's flags rejects the window.
        if (!GetGUIThreadInfo(thread, ref gui) ||
            (gui.Flags & ModalOrTransientFlags) != 0 ||
            !GetClientRect(window, out Rect local))
            return null;
        var origin = new Point();
        uint dpi = GetDpiForWindow(window);
        // GetClientRect reports Left and Top as zero, so Right and Bottom are the client width and
        // height, and ClientToScreen turns the zero origin into the client's top-left corner on
        // screen. Example: a 1280x720 client at screen point (100, 50) becomes ScreenRect(100, 50,
        // 1280, 720).
        if (dpi == 0 || !ClientToScreen(window, ref origin) ||
            local.Right < MinimumClientPixels || local.Bottom < MinimumClientPixels)
            return null;
        bool moving = IsMoving(window, gui);
        return new BrowserWindow(
            window.ToInt64(), checked((int)pid), dpi,
            new ScreenRect(origin.X, origin.Y, local.Right, local.Bottom), moving);
    }

    /// <summary>
    /// Client position and Moving are ignored, so dragging keeps the layout equal, while a resize,
    /// a DPI change or a different window or process breaks it.
    /// </summary>
    public bool SameLayout(BrowserWindow other) =>
        Handle == other.Handle && ProcessId == other.ProcessId && Dpi == other.Dpi &&
        Client.Width == other.Client.Width && Client.Height == other.Client.Height;

    /// <summary>
    /// Same test as SameLayout, applied to a received frame instead of another live window.
    /// </summary>
    public bool Matches(BrowserFrame frame) =>
        Handle == frame.Window && ProcessId == frame.ProcessId && Dpi == frame.Dpi &&
        Client.Width == frame.Client.Width && Client.Height == frame.Client.Height;

    /// <summary>
    /// Reports a drag in one of two ways: the thread is in a move/size loop on this window, or this
    /// window's root holds the mouse capture, the left button is down and a hit test places the
    /// cursor on the caption.
    /// </summary>
    private static bool IsMoving(nint window, GuiInfo gui)
    {
        if ((gui.Flags & GuiInMoveSize) != 0 && gui.MoveSize == window)
            return true;
        // The 0x8000 bit of GetAsyncKeyState is set while the key is down.
        if (gui.Capture == 0 || GetAncestor(gui.Capture, GetAncestorRoot) != window ||
            (GetAsyncKeyState(VkLeftButton) & 0x8000) == 0 || !GetCursorPos(out Point cursor))
            return false;
        // Packs the cursor as WM_NCHITTEST expects, with X in the low 16 bits and Y in the high 16
        // bits; the ushort casts keep negative coordinates from monitors left of or above the
        // primary one. Example: (-1, 10) gives 0xFFFF | 0xA0000 = 0x000AFFFF.
        nint position = (nint)(uint)((ushort)cursor.X | (ushort)cursor.Y << 16);
        // A hung window or a reply slower than HitTestTimeout milliseconds makes the call return
        // zero, which counts as not moving.
        return SendMessageTimeout(window, WmNcHitTest, 0, position,
            SmtoAbortIfHung, HitTestTimeout, out nint hit) != 0 && hit == HtCaption;
    }

    /// <summary>
    /// Scans a new snapshot of all processes linearly; it returns 0 when the snapshot fails or the
    /// id is not found, so a real parent id of 0 looks the same.
    /// </summary>
    public static int ParentProcessId(int id)
    {
        nint snapshot = CreateToolhelp32Snapshot(SnapshotProcesses, 0);
        if (snapshot == -1)
            return 0;
        try {
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            if (Process32First(snapshot, ref entry)) {
                do {
                    if (entry.Id == id)
                        return (int)entry.ParentId;
                } while (Process32Next(snapshot, ref entry));
            }
        } finally {
            // Runs on the early return inside the loop as well, so the snapshot handle is always
            // released.
            CloseHandle(snapshot);
        }
        return 0;
    }
}
