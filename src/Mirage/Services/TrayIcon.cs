using System.Runtime.InteropServices;
using Native = Mirage.Core.OverlayNative;

namespace Mirage.Services;

/// <summary>
/// Das Symbol im Infobereich mit seinem Menü (Öffnen, Einstellungen, Pausieren, Notfall, Beenden). Startet der
/// Explorer neu, wird es wieder eingetragen.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The callback message is in the WM_APP range, so it cannot collide with system messages sent
    /// to this window.
    /// </summary>
    private const uint CallbackMessage = 0x8000 + 1; // WM_APP + 1
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifShowTip = 0x80;
    private const uint WmLButtonUp = 0x0202, WmLButtonDblClk = 0x0203, WmRButtonUp = 0x0205, WmNull = 0;
    private const uint MfString = 0, MfGrayed = 0x1, MfSeparator = 0x800;
    private const uint TpmReturnCmd = 0x100, TpmRightButton = 0x2;
    private const int CmdOpen = 1, CmdSettings = 2, CmdPause = 3, CmdEmergency = 4, CmdExit = 5;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id, Flags, CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint message, nuint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int cx, int cy, uint flags);
    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint instance, nint name);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    private readonly Action _open, _openSettings, _togglePause, _emergencyClear, _exit;
    /// <summary>
    /// The delegate is held in a field because the window class calls it for the window's whole
    /// lifetime. A collected delegate would crash the callback.
    /// </summary>
    private readonly Native.WindowProc _proc;
    /// <summary>
    /// A fresh class name per instance, so RegisterClassEx never fails because the name is already
    /// taken.
    /// </summary>
    private readonly string _className = "Mirage.Tray." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// This is 0 if registration fails; WndProc guards against that.
    /// </summary>
    private readonly uint _taskbarCreated = SingleInstance.RegisterWindowMessage("TaskbarCreated");
    private readonly nint _window;
    private readonly nint _icon;
    private readonly bool _ownsIcon;
    private int _zoneCount;
    private bool _paused, _automaticEnabled, _hasWindows, _disposed;

    public TrayIcon(Action open, Action openSettings, Action togglePause, Action emergencyClear, Action exit)
    {
        _open = open; _openSettings = openSettings; _togglePause = togglePause; _emergencyClear = emergencyClear; _exit = exit;
        _proc = WndProc;
        var instance = Native.GetModuleHandle(null);
        var wc = new Native.WindowClass { Size = (uint)Marshal.SizeOf<Native.WindowClass>(), Procedure = _proc, Instance = instance, ClassName = _className };
        // A hidden top-level window, not a message-only one: only top-level windows hear TaskbarCreated.
        if (Native.RegisterClassEx(ref wc) != 0)
            _window = Native.CreateWindowEx(0, _className, "Mirage Tray", 0, 0, 0, 0, 0, 0, 0, instance, 0);
        // The icon is loaded from the file next to the executable. Only that icon is owned and
        // destroyed in Dispose; the LoadIcon fallback is a shared system icon and must not be
        // destroyed.
        _icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "Mirage.ico"), 1, 0, 0, 0x10 | 0x40);
        _ownsIcon = _icon != 0;
        if (_icon == 0) _icon = LoadIcon(0, 32512);
        // Add runs before anyone can subscribe to AvailabilityChanged, so callers read IsAvailable
        // after construction.
        Add();
    }

    public bool IsAvailable { get; private set; }

    public event Action? AvailabilityChanged;

    public void UpdateState(int zoneCount, bool paused, bool automaticEnabled, bool hasWindows)
    {
        _zoneCount = zoneCount; _paused = paused; _automaticEnabled = automaticEnabled; _hasWindows = hasWindows;
        // While the icon is not shown, the state is only stored, and a later Add picks it up
        // through Data().
        if (IsAvailable)
        {
            var data = Data();
            ShellNotifyIcon(NimModify, ref data);
        }
    }

    /// <summary>
    /// Paused wins over the zone count. Example: 3 zones, not paused, gives "Mirage · 3 aktiv".
    /// </summary>
    private string Tip => _paused ? "Mirage · pausiert" : _zoneCount > 0 ? $"Mirage · {_zoneCount} aktiv" : "Mirage";

    /// <summary>
    /// The window plus Id 1 identify the icon, and add, modify and delete must all use the same
    /// pair.
    /// </summary>
    private NotifyIconData Data() => new()
    {
        Size = (uint)Marshal.SizeOf<NotifyIconData>(), Window = _window, Id = 1,
        Flags = NifMessage | NifIcon | NifTip | NifShowTip, CallbackMessage = CallbackMessage, Icon = _icon,
        Tip = Tip, Info = "", InfoTitle = "",
    };

    private void Add()
    {
        // Without a window there is no icon, and IsAvailable stays false.
        if (_window == 0) return;
        var data = Data();
        bool was = IsAvailable;
        IsAvailable = ShellNotifyIcon(NimAdd, ref data);
        if (IsAvailable != was) AvailabilityChanged?.Invoke();
    }

    private nint WndProc(nint hwnd, uint message, nuint wParam, nint lParam)
    {
        if (message == CallbackMessage)
        {
            // Only the low word holds the mouse message.
            switch ((uint)lParam & 0xFFFF)
            {
                case WmLButtonUp or WmLButtonDblClk:
                    _open();
                    break;
                case WmRButtonUp:
                    ShowMenu(hwnd);
                    break;
            }
            return 0;
        }
        // The 0 check keeps a failed registration from matching WM_NULL, including the WM_NULL
        // posted after the menu.
        if (message == _taskbarCreated && _taskbarCreated != 0)
        {
            // Explorer restarted: the icon is gone until it is added again.
            IsAvailable = false;
            // IsAvailable is cleared first so Add raises the event when the icon comes back. If
            // Add fails it sees no change, so the event is raised here instead.
            Add();
            if (!IsAvailable) AvailabilityChanged?.Invoke();
            return 0;
        }
        return Native.DefWindowProc(hwnd, message, wParam, lParam);
    }

    private void ShowMenu(nint hwnd)
    {
        var menu = CreatePopupMenu();
        if (menu == 0) return;
        try
        {
            // Pause is only offered when there is something to pause.
            bool canPause = _zoneCount > 0 || _automaticEnabled || _hasWindows;
            AppendMenu(menu, MfString, CmdOpen, "Mirage öffnen");
            AppendMenu(menu, MfString, CmdSettings, "Einstellungen");
            AppendMenu(menu, MfSeparator, 0, null);
            AppendMenu(menu, MfString | (canPause ? 0 : MfGrayed), CmdPause, _paused ? "Fortsetzen" : "Pausieren");
            AppendMenu(menu, MfString, CmdEmergency, "Sofort ausschalten");
            AppendMenu(menu, MfSeparator, 0, null);
            AppendMenu(menu, MfString, CmdExit, "Beenden");
            GetCursorPos(out var at);
            // The menu closes on an outside click only while its window is in the foreground.
            SetForegroundWindow(hwnd);
            // TPM_RETURNCMD returns the chosen id instead of posting WM_COMMAND, and returns 0
            // when the menu is dismissed.
            int command = TrackPopupMenuEx(menu, TpmReturnCmd | TpmRightButton, at.X, at.Y, hwnd, 0);
            // Posting a message after the menu is the usual way to make the next tray menu close
            // correctly.
            PostMessage(hwnd, WmNull, 0, 0);
            switch (command)
            {
                case CmdOpen: _open(); break;
                case CmdSettings: _openSettings(); break;
                case CmdPause: _togglePause(); break;
                case CmdEmergency: _emergencyClear(); break;
                case CmdExit: _exit(); break;
            }
        }
        finally { DestroyMenu(menu); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a second Dispose does nothing.
        _disposed = true;
        if (IsAvailable)
        {
            var data = Data();
            ShellNotifyIcon(NimDelete, ref data);
            IsAvailable = false;
        }
        // The icon is deleted while its window still exists, then the window is destroyed, and
        // only then is its class unregistered.
        if (_window != 0) Native.DestroyWindow(_window);
        Native.UnregisterClass(_className, Native.GetModuleHandle(null));
        if (_ownsIcon) DestroyIcon(_icon);
    }
}
