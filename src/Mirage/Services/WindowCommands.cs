using System.Runtime.InteropServices;

namespace Mirage.Services;

/// <summary>
/// Hängt sich an das Hauptfenster (Subclassing): Notfall-Tastenkürzel, Bildschirm-, DPI- und Einstellungsänderungen,
/// die Zeige-Nachricht einer zweiten Instanz und das Ende der Windows-Sitzung.
/// </summary>
internal sealed class WindowCommands : IDisposable
{
    /// <summary>Notfall-Tastenkürzel: Strg+Alt+Umschalt+X.</summary>
    private const uint HotkeyModifiers = 0x0001 | 0x0002 | 0x0004 | 0x4000; // Alt | Ctrl | Shift | NoRepeat
    private const uint HotkeyKey = 0x58; // X
    /// <summary>
    /// Applications must use hotkey ids from 0 to 0xBFFF. The same id is checked in WndProc and
    /// unregistered in Detach.
    /// </summary>
    private const int HotkeyId = 0x4D49;

    private const uint WmSettingChange = 0x001A;
    private const uint WmQueryEndSession = 0x0011;
    private const uint WmEndSession = 0x0016;
    private const uint WmDisplayChange = 0x007E;
    private const uint WmHotkey = 0x0312;
    private const uint WmDpiChanged = 0x02E0;
    private const uint WmNcDestroy = 0x0082;

    /// <summary>
    /// The signature must match the comctl32 subclass callback exactly.
    /// </summary>
    private delegate nint SubclassProc(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint data);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    private readonly nint _hwnd;
    private readonly Action _emergencyClear, _displaysChanged, _metricsChanged, _showRequested;
    private readonly Action<bool> _sessionEnding;
    private readonly uint _showMessage = SingleInstance.RegisterWindowMessage(SingleInstance.ShowMessageName);
    private readonly SubclassProc _proc;
    private bool _attached;

    public WindowCommands(nint hwnd, Action emergencyClear, Action displaysChanged, Action metricsChanged,
        Action showRequested, Action<bool> sessionEnding)
    {
        _hwnd = hwnd;
        _emergencyClear = emergencyClear;
        _displaysChanged = displaysChanged;
        _metricsChanged = metricsChanged;
        _showRequested = showRequested;
        _sessionEnding = sessionEnding;
        // The delegate is kept in a field for as long as the window calls it.
        _proc = WndProc;
        // The subclass id 1 must match RemoveWindowSubclass. The hotkey is registered only after
        // the subclass attaches, because WM_HOTKEY reaches this code only through it.
        _attached = SetWindowSubclass(hwnd, _proc, 1, 0);
        HotkeyAvailable = _attached && RegisterHotKey(hwnd, HotkeyId, HotkeyModifiers, HotkeyKey);
    }

    /// <summary>Ob das Notfall-Tastenkürzel registriert wurde (ein anderes Programm kann es belegen).</summary>
    public bool HotkeyAvailable { get; }

    private nint WndProc(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint data)
    {
        switch (message)
        {
            // Other hotkeys on this window fall through to default handling.
            case WmHotkey when (int)wParam == HotkeyId:
                _emergencyClear();
                return 0;
            case WmDisplayChange:
                _displaysChanged();
                break;
            // These messages break out so the window still gets its own handling afterwards.
            case WmDpiChanged or WmSettingChange:
                _metricsChanged();
                break;
            case WmQueryEndSession:
                _sessionEnding(true);
                break;
            case WmEndSession:
                // With wParam 0, the session end that was queried was cancelled.
                _sessionEnding(wParam != 0);
                break;
            case WmNcDestroy:
                // WM_NCDESTROY is the last message a window receives, so the subclass and hotkey
                // go here. The message is still forwarded.
                Detach();
                break;
            default:
                // A registered message id is not a constant and cannot be a case label. The 0
                // check keeps WM_NULL from being taken for it.
                if (message == _showMessage && _showMessage != 0)
                {
                    _showRequested();
                    return 0;
                }
                break;
        }
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    private void Detach()
    {
        // Both WM_NCDESTROY and Dispose call Detach, so only the first call does anything.
        if (!_attached) return;
        _attached = false;
        if (HotkeyAvailable) UnregisterHotKey(_hwnd, HotkeyId);
        RemoveWindowSubclass(_hwnd, _proc, 1);
    }

    public void Dispose() => Detach();
}
