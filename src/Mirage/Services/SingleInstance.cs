using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Mirage.Services;

/// <summary>
/// Eine Mirage-Instanz je Benutzer und Sitzung, über einen benannten Mutex. Eine zweite Instanz bittet die erste
/// mit einer registrierten Fensternachricht, ihr Fenster zu zeigen.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    public const string ShowMessageName = "Mirage.ShowExistingWindow";

    private static readonly nint HwndBroadcast = 0xFFFF;
    private const uint AsfwAny = unchecked((uint)-1);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint hwnd, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    private Mutex? _mutex;

    public SingleInstance()
    {
        // Local\ keeps the name inside this session; the user SID keeps it per user.
        var name = $"Local\\Mirage.Instance.{WindowsIdentity.GetCurrent().User?.Value}";
        _mutex = new Mutex(true, name, out bool created);
        IsFirst = created;
        if (!created)
        {
            _mutex.Dispose();
            _mutex = null;
        }
    }

    public bool IsFirst { get; }

    /// <summary>Asks the running instance to show its window.</summary>
    public static void ShowExistingWindow()
    {
        AllowSetForegroundWindow(AsfwAny);
        PostMessage(HwndBroadcast, RegisterWindowMessage(ShowMessageName), 0, 0);
    }

    public void Dispose()
    {
        if (_mutex is null) return;
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }
}
