using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Mirage.Core;

namespace Mirage.Services;

/// <summary>
/// „Passwortfelder automatisch abdecken“: sucht im Fenster im Vordergrund die Passwortfelder (UI Automation) und
/// hält über jedem eine Abdeckung, <c>rate</c>-mal pro Sekunde aktualisiert.
/// </summary>
internal sealed class PasswordProtectionService : IDisposable
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// The timer is created stopped; only Configure starts it.
    /// </summary>
    private readonly DispatcherQueueTimer _timer;
    private readonly List<(Guid Id, ScreenRect Rect)> _covers = [];
    private OverlayManager? _overlays;
    private bool _enabled, _paused, _borders, _busy, _disposed;
    private string _status = "Ausgeschaltet";

    public PasswordProtectionService()
    {
        _timer = _dispatcher.CreateTimer();
        _timer.Tick += (_, _) => Tick();
    }

    public event Action? Changed;
    public event Action<string>? Faulted;

    public bool IsSuspended { get; private set; }
    public int ActiveCount => _overlays?.ActiveCount ?? 0;

    public string StatusText => _status;

    /// <summary>Übernimmt die Einstellungen; hebt ein <see cref="Suspend"/> wieder auf.</summary>
    public void Configure(bool enabled, bool paused, bool borders, int rate)
    {
        if (_disposed) return;
        _enabled = enabled;
        _paused = paused;
        _borders = borders;
        IsSuspended = false;
        // For example, rate 10 gives 100 ms. The clamp keeps the interval between 200 ms and about
        // 33 ms.
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(rate, 5, 30));
        _overlays?.SetBordersVisible(borders);
        if (_enabled && !_paused) _timer.Start();
        else
        {
            _timer.Stop();
            SetCovers([]);
        }
        Report();
    }

    /// <summary>Nimmt die Abdeckungen weg, bis <see cref="Configure"/> wieder aufgerufen wird.</summary>
    public void Suspend()
    {
        if (_disposed) return;
        IsSuspended = true;
        _timer.Stop();
        SetCovers([]);
        Report();
    }

    public void Reveal()
    {
        if (ActiveCount > 0) _overlays?.RevealAll();
    }

    private void Tick()
    {
        // _busy keeps at most one automation query in flight; ticks during a slow query are
        // skipped.
        if (_busy || _disposed || !_enabled || _paused || IsSuspended) return;
        var window = GetForegroundWindow();
        GetWindowThreadProcessId(window, out uint pid);
        // Mirage's own windows hold no password field worth covering.
        if (window == 0 || pid == (uint)Environment.ProcessId)
        {
            SetCovers([]);
            Report();
            return;
        }
        _busy = true;
        // UI Automation asks the other process: the query runs off the UI thread.
        _ = Task.Run(() => UiAutomation.PasswordFields(window)).ContinueWith(found => _dispatcher.TryEnqueue(() =>
        {
            // Reset before the state checks, so turning off mid-query does not leave it stuck.
            _busy = false;
            if (_disposed || !_enabled || _paused || IsSuspended) return;
            // A failed or faulted query clears the covers instead of keeping old ones.
            SetCovers(found.IsCompletedSuccessfully ? found.Result : []);
            Report();
        }), TaskScheduler.Default);
    }

    private void SetCovers(List<ScreenRect> rects)
    {
        // Fields under 4 px are ignored and duplicate rects collapse, so each field gets one
        // cover.
        var wanted = rects.Where(r => r.Width >= 4 && r.Height >= 4).Distinct().ToList();
        try
        {
            // Snapshot via ToList because _covers is changed inside the loop.
            foreach (var cover in _covers.Where(c => !wanted.Contains(c.Rect)).ToList())
            {
                _overlays?.Remove(cover.Id);
                _covers.Remove(cover);
            }
            // A field that moved gets a removed and a freshly added cover, not an update.
            foreach (var rect in wanted.Where(r => _covers.All(c => c.Rect != r)))
                _covers.Add((Overlays().Add(rect), rect));
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private OverlayManager Overlays()
    {
        if (_overlays is not null) return _overlays;
        _overlays = new OverlayManager(null);
        _overlays.SetBordersVisible(_borders);
        // Fault callbacks are queued to the dispatcher before Fail touches state.
        _overlays.Faulted += message => _dispatcher.TryEnqueue(() => Fail(message));
        return _overlays;
    }

    /// <summary>
    /// Suspends until Configure is called. Errors from clearing overlays are ignored so Faulted is
    /// still raised.
    /// </summary>
    private void Fail(string message)
    {
        if (_disposed) return;
        IsSuspended = true;
        _timer.Stop();
        _covers.Clear();
        try { _overlays?.Clear(); } catch { }
        Report();
        Faulted?.Invoke(message);
    }

    private void Report()
    {
        var status = !_enabled ? "Ausgeschaltet"
            : _paused ? "Pausiert"
            : IsSuspended ? "Angehalten"
            : _covers.Count == 0 ? "Aktiv · kein Passwortfeld im Vordergrund"
            : _covers.Count == 1 ? "1 Passwortfeld abgedeckt" : $"{_covers.Count} Passwortfelder abgedeckt";
        if (status == _status) return;
        _status = status;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _covers.Clear();
        _overlays?.Dispose();
        _overlays = null;
    }
}
