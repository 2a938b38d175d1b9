/*
 * Shows protective overlays over browser rectangles reported by a companion host process through a
 * named pipe. ListenAsync accepts pipe clients, and ServeAsync reads one frame at a time from each
 * client. Every frame goes to the dispatcher thread, where Receive checks it and may make that
 * client the owner of the shown frame. Tick runs on the dispatcher timer and moves the frame's
 * rectangles to where the foreground window is now, and SetRects turns the result into the fewest
 * overlay changes. All shared state is changed only on the dispatcher thread, so no locks are
 * used.
 */
namespace Mirage.Services;

using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Mirage.Browser;
using Mirage.Core;

internal sealed class BrowserProtectionService : IDisposable
{
    /// <summary>
    /// GetForCurrentThread returns null on a thread with no dispatcher queue, so the service must
    /// be constructed on a UI thread or CreateTimer in the constructor fails.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private readonly DispatcherQueueTimer _timer;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Ids of client connections that passed the process check; they are only added and removed
    /// inside dispatcher callbacks.
    /// </summary>
    private readonly HashSet<Guid> _connections = [];
    /// <summary>
    /// One entry per shown overlay, in the same order as the last rectangle array, holding the
    /// overlay id and the rectangle last sent to it, so SetRects can compare and update by index.
    /// </summary>
    private readonly List<(Guid Id, ScreenRect Rect)> _entries = [];
    private OverlayManager? _overlays;
    private BrowserFrame? _frame;
    private BrowserWindow? _previousWindow;
    /// <summary>
    /// The connection whose frame is shown. Only this connection's replies report a non-zero
    /// ActiveCount.
    /// </summary>
    private Guid _owner;
    private bool _enabled = true;
    private bool _paused;
    private bool _borders;
    private int _rate = 6;
    /// <summary>
    /// A deadline on the Environment.TickCount64 millisecond clock, after which a still window
    /// stops showing the frame.
    /// </summary>
    private long _freshUntil;
    /// <summary>
    /// While this deadline lies ahead, the next Tick that shows overlays reveals them; zero means
    /// no preview is pending.
    /// </summary>
    private long _previewUntil;
    private string _clearToken = Guid.NewGuid().ToString("N");
    private bool _disposed;

    public bool HasConnections => _connections.Count > 0;
    public int ActiveCount => _overlays?.ActiveCount ?? 0;
    public string StatusText { get; private set; } = "Noch nicht verbunden";
    public event Action? Changed;
    public event Action<string>? Faulted;

    public BrowserProtectionService()
    {
        _timer = _dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(25);
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        _ = ListenAsync();
    }

    /// <summary>
    /// Clear runs only when protection goes from enabled to disabled, not on every disabled call.
    /// </summary>
    public void Configure(bool enabled, bool paused, bool borders, int rate)
    {
        if (_disposed) return;
        if (_enabled && !enabled) Clear();
        _enabled = enabled;
        _paused = paused;
        _borders = borders;
        _rate = Math.Clamp(rate, 5, 30);
        // With rate clamped to 5..30, 500/rate runs from 100 to about 16.7 ms, and the cap keeps
        // it at 25 ms or less: at rate 6 the interval is 25 ms, at rate 30 it is about 16.7 ms.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Min(25, 500.0 / _rate));
        _overlays?.SetBordersVisible(borders);
        Tick();
    }

    public void Clear()
    {
        // A new token changes the ClearToken value in every later reply, so clients can tell that
        // a clear took place.
        _clearToken = Guid.NewGuid().ToString("N");
        _frame = null;
        _previewUntil = 0;
        SetRects([]);
    }

    public void Reveal()
    {
        if (!_enabled || _paused) return;
        // With nothing shown yet, an 8-second preview is armed instead; Tick uses it up when
        // overlays next appear.
        if (ActiveCount > 0) _overlays?.RevealAll();
        else _previewUntil = Environment.TickCount64 + 8000;
    }


    private async Task ListenAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // A new server instance is made for each loop, up to 8 at once, and only processes
                // of the current user may connect.
                pipe = new NamedPipeServerStream(
                    BrowserProtocol.PipeName, PipeDirection.InOut, 8, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly, 16384, 16384);
                await pipe.WaitForConnectionAsync(_shutdown.Token);
                // ServeAsync now owns the pipe. Setting the local to null keeps the finally block
                // from disposing it.
                _ = ServeAsync(pipe); pipe = null;
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // Other failures are retried after one second; if shutdown cancels the delay, the
                // loop ends.
                try { await Task.Delay(1000, _shutdown.Token); }
                catch { break; }
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        var connection = Guid.NewGuid();
        try
        {
            // The client's process id is looked up so that only the BrowserHost executable in the
            // app folder is served; any other client is dropped at once.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid)) return;
            using var process = System.Diagnostics.Process.GetProcessById(checked((int)pid));
            var expected = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "BrowserHost", "Mirage.BrowserHost.exe"));
            if (!string.Equals(process.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase)) return;
            await OnUiAsync(() => { _connections.Add(connection); Changed?.Invoke(); return true; });
            while (!_shutdown.IsCancellationRequested)
            {
                // Each read and its reply share a fresh 4-second limit, so a client that stays
                // silent gets disconnected through the catch below.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                timeout.CancelAfter(4000);
                var frame = await BrowserProtocol.ReadAsync<BrowserFrame>(pipe, timeout.Token);
                // A null frame ends the session just as a disconnect does.
                if (frame is null) return;
                var reply = await OnUiAsync(() => Receive(connection, frame));
                await BrowserProtocol.WriteAsync(pipe, reply, timeout.Token);
            }
        }
        catch { }
        finally
        {
            pipe.Dispose();
            // Cleanup is queued to the dispatcher because connection and overlay state live there.
            // If the closing client was the owner, its overlays are removed at once.
            _ = _dispatcher.TryEnqueue(() =>
            {
                if (_disposed) return;
                _connections.Remove(connection);
                if (_owner == connection) { _frame = null; SetRects([]); }
                Tick();
                Changed?.Invoke();
            });
        }
    }

    private Task<T> OnUiAsync<T>(Func<T> action)
    {
        // Continuations run asynchronously, so the awaiting pipe code does not go on running
        // inline on the dispatcher thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_dispatcher.TryEnqueue(() =>
        {
            // A cancelled task makes the await in ServeAsync throw, which ends that connection.
            if (_disposed) { completion.TrySetCanceled(); return; }
            try { completion.TrySetResult(action()); }
            catch (Exception ex) { completion.TrySetException(ex); }
        }))
            return completion.Task;

        completion.TrySetCanceled();
        return completion.Task;
    }

    private BrowserReply Receive(Guid connection, BrowserFrame frame)
    {
        var now = Environment.TickCount64;
        var window = BrowserWindow.Foreground();
        // A frame is current if its capture time is not in the future and its age is within
        // MaximumAgeMs on the same TickCount64 clock.
        var current = frame.CapturedAt <= now && now - frame.CapturedAt <= BrowserProtocol.MaximumAgeMs;
        var selectedRectsFit = frame.SelectedCount is >= 0 and <= 16 &&
            frame.Rects is not null &&
            frame.Rects.Length <= frame.SelectedCount;
        // Every rectangle must be at least 4×4 and lie within the client area. The right and
        // bottom edges are summed as long so that large coordinates cannot overflow int.
        var valid = frame.State == "ok" && current && selectedRectsFit &&
            window is { } foreground && foreground.Matches(frame) &&
            frame.Rects!.All(r =>
                r.Width >= 4 && r.Height >= 4 &&
                r.Width <= frame.Client.Width && r.Height <= frame.Client.Height &&
                r.X >= frame.Client.X && r.Y >= frame.Client.Y &&
                (long)r.X + r.Width <= (long)frame.Client.X + frame.Client.Width &&
                (long)r.Y + r.Height <= (long)frame.Client.Y + frame.Client.Height);
        if (valid && _enabled)
        {
            _owner = connection;
            _frame = frame;
            _freshUntil = frame.CapturedAt + BrowserProtocol.MaximumAgeMs;
        }
        else if (_owner == connection && frame.State != "moving")
            _frame = null;

        Tick();
        return new BrowserReply
        {
            Connected = true,
            Enabled = _enabled,
            Paused = _paused,
            Rate = _rate,
            ClearToken = _clearToken,
            ActiveCount = _owner == connection ? ActiveCount : 0,
            State = !_enabled ? "disabled" : _paused ? "paused" :
                ActiveCount > 0 && _owner == connection ? "protected" : "waiting"
        };
    }

    private void Tick()
    {
        if (_disposed) return;
        try
        {
            var now = Environment.TickCount64;
            var window = BrowserWindow.Foreground();
            // When the foreground window stops moving with an unchanged layout, the freshness
            // deadline is renewed, so the old frame stays shown for MaximumAgeMs until a new
            // capture arrives.
            if (_previousWindow is { } old && old.Moving && window is { } current && !current.Moving && old.SameLayout(current))
                _freshUntil = now + BrowserProtocol.MaximumAgeMs;
            _previousWindow = window;

            if (_enabled && !_paused && _frame is not null && window is { } active && active.Matches(_frame) &&
                (active.Moving || now <= _freshUntil))
            {
                // y_actual = act.Y + (y_captured - cap.Y)
                using var process = new BrowserWindow.PixelScope();
                var desktop = BrowserWindow.Desktop;
                var mapped = new List<ScreenRect>();
                foreach (var r in _frame.Rects)
                {
                    // Each rectangle keeps its offset within the client area. Example: captured Y
                    // 300 with capture client Y 100 and current client Y 250 gives 450. Checked
                    // arithmetic makes an overflow throw into the catch below.
                    var x = checked(r.X - _frame.Client.X + active.Client.X);
                    var y = checked(r.Y - _frame.Client.Y + active.Client.Y);
                    // Only the non-null results from OnDesktop become overlay rectangles.
                    if (BrowserWindow.OnDesktop(desktop, x, y, checked(x + r.Width), checked(y + r.Height)) is { } piece)
                        mapped.Add(piece);
                }
                SetRects(mapped.ToArray());
                if (ActiveCount > 0 && _previewUntil > now)
                {
                    _previewUntil = 0; _overlays?.RevealAll();
                }
            }
            else SetRects([]);

            var status = !_enabled ? "Ausgeschaltet" :
                _paused ? "Pausiert" :
                ActiveCount > 0 ? $"{ActiveCount} Browser-Elemente abgedeckt" :
                HasConnections ? "Verbunden · im Browser auswählen" : "Noch nicht verbunden";
            if (status != StatusText)
            {
                StatusText = status;
                Changed?.Invoke();
            }
        }
        catch
        {
            // Any failure turns protection off and empties the overlays and entries directly, so a
            // failing SetRects is not called again.
            _enabled = false;
            _frame = null;
            _overlays?.Clear();
            _entries.Clear();
            StatusText = "Unterbrochen · erneut aktivieren";
            Faulted?.Invoke("Die Browser-Abdeckung wurde unterbrochen. Prüfe die Auswahl und aktiviere sie erneut.");
            Changed?.Invoke();
        }
    }

    private void SetRects(ScreenRect[] rects)
    {
        // Clear is skipped when nothing is shown, so an empty call on each idle Tick costs
        // nothing.
        if (rects.Length == 0)
        {
            if (_entries.Count != 0) { _overlays?.Clear(); _entries.Clear(); }
            return;
        }
        // The overlay manager is made only when rectangles first need showing.
        if (_overlays is null)
        {
            _overlays = new OverlayManager("Mirage Protected");
            _overlays.SetBordersVisible(_borders);
            // Overlay faults are moved to the dispatcher thread and disable protection until it is
            // switched on again.
            _overlays.Faulted += _ => _dispatcher.TryEnqueue(() =>
            {
                if (_disposed) return;
                _enabled = false;
                Clear();
                Faulted?.Invoke("Die Bildschirmkonfiguration oder Sitzung hat sich geändert. Aktiviere die Browser-Abdeckung erneut.");
            });
        }
        // Surplus overlays are removed from the end. Example: with 3 entries and 2 rectangles, the
        // third is removed, and the first two are updated only if their rectangle changed.
        while (_entries.Count > rects.Length)
        {
            _overlays.Remove(_entries[^1].Id);
            _entries.RemoveAt(_entries.Count - 1);
        }
        for (var i = 0; i < rects.Length; i++)
        {
            if (i >= _entries.Count)
                _entries.Add((_overlays.Add(rects[i]), rects[i]));
            else if (_entries[i].Rect != rects[i])
            {
                var id = _entries[i].Id;
                _overlays.Update(id, rects[i]);
                _entries[i] = (id, rects[i]);
            }
        }
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);

    /// <summary>
    /// Cancelling _shutdown ends the listen loop and every serve loop. Callbacks already queued see
    /// _disposed and return, and the events are cleared so no handler runs after this.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _shutdown.Cancel();
        _timer.Stop();
        _overlays?.Dispose();
        Changed = null;
        Faulted = null;
    }
}
