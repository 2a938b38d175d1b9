using System.Runtime.InteropServices;
using Mirage.Core;
using Native = Mirage.Core.OverlayNative;

namespace Mirage.Services;

/// <summary>
/// „Bereich auswählen“: ein abgedunkeltes Fenster über allen Bildschirmen, in dem ein Rechteck aufgezogen wird.
/// Esc oder die rechte Maustaste brechen ab. Das Ergebnis ist in physischen Pixeln des virtuellen Bildschirms.
/// </summary>
internal sealed class RegionPicker : IDisposable
{
    private const uint WmKeyDown = 0x0100, WmLButtonDown = 0x0201, WmMouseMove = 0x0200, WmLButtonUp = 0x0202,
        WmRButtonUp = 0x0205, WmCaptureChanged = 0x0215, WmSetCursor = 0x0020;
    private const int VkEscape = 0x1B;
    private const uint DimColor = 0x00101010, SelectionColor = 0x00FFDB72;

    [DllImport("user32.dll")] private static extern nint SetCapture(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint SetFocus(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "LoadCursorW")] private static extern nint LoadCursor(nint instance, nint name);
    [DllImport("user32.dll")] private static extern nint SetCursor(nint cursor);

    /// <summary>
    /// Held in a field so the delegate stays alive as long as the native window can call it.
    /// </summary>
    private readonly Native.WindowProc _proc;
    /// <summary>
    /// A unique class name per instance keeps registrations from colliding.
    /// </summary>
    private readonly string _className = "Mirage.Picker." + Guid.NewGuid().ToString("N");
    private TaskCompletionSource<ScreenRect?>? _pick;
    private nint _window, _dim, _selection, _cross;
    private ScreenRect _screen;
    private (int X, int Y)? _start;
    private (int X, int Y) _current;
    private bool _disposed;

    public RegionPicker() => _proc = WndProc;

    /// <summary>Das Fenster des Auswahlmodus, sobald es besteht.</summary>
    public event Action<nint>? WindowCreated;

    public Task<ScreenRect?> PickAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // _pick is never reset, so each instance serves one pick and any later call throws.
        if (_pick is not null) throw new InvalidOperationException("Es läuft bereits eine Auswahl.");
        _pick = new TaskCompletionSource<ScreenRect?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Physical pixels throughout: the window is created per-monitor aware.
        var previous = Native.SetThreadDpiAwarenessContext(Native.DpiAwarenessContextPerMonitorAwareV2);
        try
        {
            // The origin is negative when monitors lie left of or above the primary.
            _screen = new ScreenRect(Native.GetSystemMetrics(Native.SmXvirtualscreen), Native.GetSystemMetrics(Native.SmYvirtualscreen),
                Native.GetSystemMetrics(Native.SmCxvirtualscreen), Native.GetSystemMetrics(Native.SmCyvirtualscreen));
            _dim = Native.CreateSolidBrush(DimColor);
            _selection = Native.CreateSolidBrush(SelectionColor);
            _cross = LoadCursor(0, 32515);
            var wc = new Native.WindowClass
            {
                Size = (uint)Marshal.SizeOf<Native.WindowClass>(), Procedure = _proc,
                Instance = Native.GetModuleHandle(null), ClassName = _className, Cursor = _cross,
            };
            if (Native.RegisterClassEx(ref wc) == 0)
                throw new InvalidOperationException("Der Auswahlmodus konnte nicht gestartet werden.");
            _window = Native.CreateWindowEx(Native.WsExLayered | Native.WsExTopmost | Native.WsExToolWindow, _className,
                "Mirage Bereichsauswahl", Native.WsPopup, _screen.X, _screen.Y, _screen.Width, _screen.Height, 0, 0,
                Native.GetModuleHandle(null), 0);
            if (_window == 0) throw new InvalidOperationException("Der Auswahlmodus konnte nicht gestartet werden.");
            // Alpha 110 of 255 makes the whole window translucent, so the desktop stays visible
            // under the dim.
            Native.SetLayeredWindowAttributes(_window, 0, 110, Native.LwaAlpha);
            // Raised before the window is shown, so subscribers get the handle first.
            WindowCreated?.Invoke(_window);
            Native.ShowWindow(_window, 5);
            SetForegroundWindow(_window);
            SetFocus(_window);
        }
        catch
        {
            // Partial setup is released and the task completes with null before the exception is
            // rethrown.
            Close(null);
            throw;
        }
        finally
        {
            // Restores this thread's DPI context; 0 means it was never changed.
            if (previous != 0) Native.SetThreadDpiAwarenessContext(previous);
        }
        return _pick.Task;
    }

    private nint WndProc(nint hwnd, uint message, nuint wParam, nint lParam)
    {
        switch (message)
        {
            case WmSetCursor:
                SetCursor(_cross);
                // Returning 1 stops DefWindowProc from replacing the cross cursor.
                return 1;
            // Cancelling completes the task with null.
            case WmKeyDown when (int)wParam == VkEscape:
            case WmRButtonUp:
                Close(null);
                return 0;
            case WmLButtonDown:
                _start = _current = Point(lParam);
                // Capture keeps mouse moves and the button-up coming even outside the window.
                SetCapture(hwnd);
                return 0;
            // Moves only repaint during a drag.
            case WmMouseMove when _start is not null:
                _current = Point(lParam);
                Native.InvalidateRect(hwnd, 0, false);
                return 0;
            case WmLButtonUp when _start is { } start:
                _current = Point(lParam);
                // Selection is in client coordinates. Close shifts it by the virtual-screen
                // origin, e.g. client x 100 with the screen starting at -1920 gives -1820.
                var rect = Selection(start, _current);
                _start = null;
                ReleaseCapture();
                // Too small to cover anything: the user may drag again.
                if (rect.Width >= 4 && rect.Height >= 4)
                    Close(rect with { X = rect.X + _screen.X, Y = rect.Y + _screen.Y });
                else
                    Native.InvalidateRect(hwnd, 0, false);
                return 0;
            // Losing capture mid-drag discards the drag but keeps the picker open.
            case WmCaptureChanged when _start is not null:
                _start = null;
                Native.InvalidateRect(hwnd, 0, false);
                return 0;
            case Native.WmPaint:
                Native.BeginPaint(hwnd, out var paint);
                try
                {
                    Native.GetClientRect(hwnd, out var all);
                    Native.FillRect(paint.Hdc, ref all, _dim);
                    if (_start is { } from)
                    {
                        var r = new Native.Rect(Selection(from, _current));
                        Native.FillRect(paint.Hdc, ref r, _selection);
                    }
                }
                finally { Native.EndPaint(hwnd, ref paint); }
                return 0;
        }
        return Native.DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>
    /// Each word is cast to short so negative coordinates under capture keep their sign, e.g.
    /// 0xFFF6 gives -10.
    /// </summary>
    private static (int X, int Y) Point(nint lParam) => ((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));

    /// <summary>
    /// Normalised so dragging in any direction gives a positive width and height; zero is possible.
    /// </summary>
    private static ScreenRect Selection((int X, int Y) a, (int X, int Y) b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Safe to call repeatedly: handles are zeroed after release and TrySetResult ignores later
    /// results.
    /// </summary>
    private void Close(ScreenRect? result)
    {
        if (_window != 0)
        {
            // The window is destroyed first, because a class cannot be unregistered while a window
            // of it exists.
            Native.DestroyWindow(_window);
            _window = 0;
            Native.UnregisterClass(_className, Native.GetModuleHandle(null));
        }
        if (_dim != 0) { Native.DeleteObject(_dim); _dim = 0; }
        if (_selection != 0) { Native.DeleteObject(_selection); _selection = 0; }
        _pick?.TrySetResult(result);
    }

    /// <summary>Bricht eine laufende Auswahl ab.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Close(null);
    }
}
