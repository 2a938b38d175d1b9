using System.Runtime.InteropServices;

namespace Mirage.Core;

/// <summary>
/// Die Win32-Deklarationen (user32, gdi32, kernel32, dwmapi, wtsapi32), die <see cref="OverlayManager"/> aufruft.
/// </summary>
internal static class OverlayNative
{
    public const uint WsPopup = 0x80000000;
    public const uint WsExTopmost = 0x00000008;
    public const uint WsExTransparent = 0x00000020;
    public const uint WsExToolWindow = 0x00000080;
    public const uint WsExLayered = 0x00080000;
    public const uint WsExNoActivate = 0x08000000;

    public const uint SwpNoSize = 0x0001;
    public const uint SwpNoMove = 0x0002;
    public const uint SwpNoActivate = 0x0010;
    public const uint SwpShowWindow = 0x0040;
    /// <summary>
    /// Declared as nint so that -1 sign-extends to a full pointer-sized value on 64-bit.
    /// </summary>
    public const nint HWND_TOPMOST = -1;

    public const int Hide = 0;
    public const int ShowNoActivate = 4;

    public const uint LwaColorKey = 0x1;
    public const uint LwaAlpha = 0x2;

    public const uint WmPaint = 0x000F;
    public const uint WmMouseActivate = 0x0021;
    public const uint WmDisplayChange = 0x007E;
    public const uint WmNcHitTest = 0x0084;
    public const uint WmTimer = 0x0113;
    public const uint WmPowerBroadcast = 0x0218;
    public const uint WmWtsSessionChange = 0x02B1;
    /// <summary>
    /// Returning this from WM_NCHITTEST lets mouse input pass through to the window below.
    /// </summary>
    public const nint HtTransparent = -1;
    public const nint MaNoActivate = 3;
    /// <summary>
    /// These are wParam values of WM_WTSSESSION_CHANGE. PbtApmSuspend below is a wParam of
    /// WM_POWERBROADCAST.
    /// </summary>
    public const nuint WtsConsoleDisconnect = 0x2;
    public const nuint WtsRemoteDisconnect = 0x4;
    public const nuint WtsSessionLock = 0x7;
    public const nint PbtApmSuspend = 0x4;

    /// <summary>
    /// The virtual screen origin is negative when a monitor lies left of or above the primary one.
    /// </summary>
    public const int SmXvirtualscreen = 76;
    public const int SmYvirtualscreen = 77;
    public const int SmCxvirtualscreen = 78;
    public const int SmCyvirtualscreen = 79;

    public const int RgnDiff = 4;
    public const int Transparent = 1;
    public const uint DtCenter = 0x0001;
    public const uint DtVcenter = 0x0004;
    public const uint DtSingleLine = 0x0020;
    public const uint DtNoPrefix = 0x0800;
    public const uint DefaultCharset = 1;
    public const uint ClearTypeQuality = 5;
    public const uint MonitorDefaultToNearest = 2;
    public const nint DpiAwarenessContextPerMonitorAwareV2 = -4;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate nint WindowProc(nint hwnd, uint message, nuint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WindowClass
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;WindowClass&gt;() before RegisterClassEx, which rejects
        /// the structure otherwise. Field order has to match WNDCLASSEXW exactly.
        /// </summary>
        public uint Size;
        public uint Style;
        /// <summary>
        /// The native side keeps only a function pointer, so the delegate stored here must stay
        /// referenced for as long as the class is registered, or the collector may free it while
        /// window messages still arrive.
        /// </summary>
        public WindowProc Procedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect(ScreenRect r)
    {
        public int Left = r.X;
        public int Top = r.Y;
        public int Right = r.Right;
        public int Bottom = r.Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;MonitorInfo&gt;() before GetMonitorInfo, or the call
        /// fails.
        /// </summary>
        public uint Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PaintStruct
    {
        public nint Hdc;
        public int Erase;
        public Rect Paint;
        public int Restore;
        public int IncUpdate;
        /// <summary>
        /// These 32 bytes match rgbReserved, so the size of the managed struct equals PAINTSTRUCT.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TextSize
    {
        public int Width;
        public int Height;
    }

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// Returns the class atom, or 0 on failure. In that case Marshal.GetLastWin32Error gives the
    /// reason.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WindowClass windowClass);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool UnregisterClass(string className, nint instance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hwnd, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetLayeredWindowAttributes(nint hwnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    public static extern bool UpdateWindow(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hwnd);

    /// <summary>
    /// Returns 0 on failure.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nuint SetTimer(nint hwnd, nuint id, uint elapse, nint timerProc);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool KillTimer(nint hwnd, nuint id);

    [DllImport("user32.dll")]
    public static extern nint BeginPaint(nint hwnd, out PaintStruct paint);

    [DllImport("user32.dll")]
    public static extern bool EndPaint(nint hwnd, ref PaintStruct paint);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetClientRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    public static extern int FillRect(nint hdc, ref Rect rect, nint brush);

    [DllImport("user32.dll", EntryPoint = "DrawTextW", CharSet = CharSet.Unicode)]
    public static extern int DrawText(nint hdc, string text, int count, ref Rect rect, uint format);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);

    /// <summary>
    /// On success the system owns the region, so the caller must not delete it afterwards. On
    /// failure the caller still owns it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Every DC from GetDC must go back through ReleaseDC, just as BeginPaint must be paired with
    /// EndPaint.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromRect(ref Rect rect, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    public static extern nint SetThreadDpiAwarenessContext(nint context);

    /// <summary>
    /// Colors use the COLORREF layout 0x00BBGGRR, so pure red is 0x000000FF, not 0xFF0000. The same
    /// layout applies to SetTextColor and to the color key of SetLayeredWindowAttributes.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint obj);

    /// <summary>
    /// The returned handle is the previously selected object. Select it back before deleting the
    /// new one.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    public static extern int SetBkMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    public static extern uint SetTextColor(nint hdc, uint color);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

    /// <summary>
    /// With RgnDiff the destination receives source1 minus source2, which leaves the first shape
    /// with a hole cut out.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern int CombineRgn(nint destination, nint source1, nint source2, int mode);

    [DllImport("gdi32.dll", EntryPoint = "CreateFontW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateFont(int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision,
        uint quality, uint pitchAndFamily, string faceName);

    [DllImport("gdi32.dll", EntryPoint = "GetTextExtentPoint32W", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetTextExtentPoint32(nint hdc, string text, int count, out TextSize size);

    /// <summary>
    /// Returns an HRESULT, and the out value is only meaningful when the result is 0.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmIsCompositionEnabled(out bool enabled);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSRegisterSessionNotification(nint hwnd, uint flags);

    [DllImport("wtsapi32.dll")]
    public static extern bool WTSUnRegisterSessionNotification(nint hwnd);
}
