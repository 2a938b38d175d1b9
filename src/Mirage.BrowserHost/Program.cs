/*
 * Serves requests read one at a time from standard input. Each request is turned into a frame
 * describing the foreground browser window and the screen rectangles of the request's regions,
 * sent over a current-user named pipe, and the pipe's reply is written to standard output. Main
 * checks the first argument, starts a watchdog that ends the process when one request stays busy
 * too long, and runs the loop. RunAsync records which ancestor processes are chrome or msedge, so
 * Map only serves windows owned by them. Map keeps a located UI Automation anchor across requests
 * while the nonce and window handle stay the same.
 */
using Mirage.Browser;
using Mirage.Core;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Mirage.BrowserHost;

internal static class Program
{
    private static AutomationElement? _anchor;
    private static string? _anchorNonce;
    private static long _anchorWindow;
    private static long _busySince;

    [MTAThread]
    private static int Main(string[] args)
    {
        // Only the first argument is checked; anything other than BrowserProtocol.Origin exits
        // with code 2.
        if (args.Length == 0 || args[0] != BrowserProtocol.Origin)
            return 2;
        // Fires every 250 ms after an initial 250 ms. While a request is being handled, _busySince
        // holds its start tick, so handling that lasts over 2500 ms ends the process with code 3.
        using var watchdog = new Timer(_ =>
        {
            long started = Interlocked.Read(ref _busySince);
            if (started != 0 && Environment.TickCount64 - started > 2500) Environment.Exit(3);
        }, null, 250, 250);
        try
        {
            RunAsync().GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception exception)
        {
            // Only the exception type name is written, not its message.
            Console.Error.WriteLine($"Mirage.BrowserHost: {exception.GetType().Name}");
            return 1;
        }
        finally
        {
            // The pipe is static and outlives RunAsync, so it is released here on every exit path.
            _pipe?.Dispose();
        }
    }

    private static async Task RunAsync()
    {
        var browserProcesses = new HashSet<int>();
        int child = Environment.ProcessId;
        // Walks up at most 8 ancestors, stopping at a zero parent id or when a process can no
        // longer be opened. Non-browser ancestors are skipped but the walk continues past them.
        for (int depth = 0; depth < 8; depth++)
        {
            child = BrowserWindow.ParentProcessId(child);
            if (child == 0) break;
            try
            {
                using var process = Process.GetProcessById(child);
                if (process.ProcessName is "chrome" or "msedge") browserProcesses.Add(child);
            }
            catch { break; }
        }

        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        while (true)
        {
            BrowserRequest? request =
                await BrowserProtocol.ReadAsync<BrowserRequest>(input);
            // A null read means input has ended; the loop stops and Main returns 0.
            if (request is null) break;
            // Marks the start for the watchdog. The finally block clears it before the reply is
            // written, so time spent writing is not counted.
            Interlocked.Exchange(ref _busySince, Environment.TickCount64);
            BrowserReply reply;
            try
            {
                if (request.Type == "open")
                {
                    // For "open", launches Mirage.exe from the folder above the base directory if
                    // it exists, then still sends an empty frame over the pipe.
                    string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Mirage.exe"));
                    if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
                }
                // Requests that are not valid snapshots forward a default, empty frame.
                reply = await ExchangeAsync(
                    request.Type == "snapshot" && request.IsValid ? Map(request, browserProcesses) : new());
            }
            catch
            {
                // Any exception from launching or mapping is reported as "unavailable" instead of
                // ending the loop.
                reply = new() { State = "unavailable" };
            }
            finally
            {
                Interlocked.Exchange(ref _busySince, 0);
            }
            await BrowserProtocol.WriteAsync(output, reply);
        }
    }

    private static NamedPipeClientStream? _pipe;

    private static async Task<BrowserReply> ExchangeAsync(
        BrowserFrame frame)
    {
        try
        {
            // One 900 ms budget covers connecting, writing and reading together.
            using var timeout = new CancellationTokenSource(900);
            // A connected pipe is reused across requests; otherwise a fresh one replaces it.
            if (_pipe?.IsConnected != true)
            {
                _pipe?.Dispose();
                _pipe = new(".", BrowserProtocol.PipeName,
                    PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await _pipe.ConnectAsync(timeout.Token);
            }
            await BrowserProtocol.WriteAsync(_pipe, frame, timeout.Token);
            return await BrowserProtocol.ReadAsync<BrowserReply>(
                _pipe, timeout.Token) ?? new();
        }
        catch
        {
            // On any failure the pipe is dropped so the next request reconnects, and a default
            // reply is returned.
            _pipe?.Dispose();
            _pipe = null;
            return new();
        }
    }

    private static BrowserFrame Map(
        BrowserRequest request,
        HashSet<int> browserProcesses)
    {
        long now = Environment.TickCount64;
        var foreground = BrowserWindow.Foreground();
        // No foreground window, or one not owned by a recorded browser ancestor, yields an empty
        // frame with no window data.
        if (foreground is not { } window || !browserProcesses.Contains(window.ProcessId))
            return new();

        // With nothing selected, the frame is "ok" with no rectangles and no automation work.
        if (request.SelectedCount == 0)
            return Frame(window, [], 0, now, "ok");
        if (window.Moving)
            return Frame(window, [], request.SelectedCount, now, "moving");

        using var pixels = new BrowserWindow.PixelScope();
        try
        {
            var cacheRequest = new CacheRequest
            {
                TreeScope = TreeScope.Element,
                AutomationElementMode = AutomationElementMode.Full,
            };
            cacheRequest.Add(AutomationElement.BoundingRectangleProperty);
            cacheRequest.Add(AutomationElement.IsOffscreenProperty);
            // A cached anchor is valid only for the same nonce and window handle.
            if (_anchorNonce != request.Nonce || _anchorWindow != window.Handle) _anchor = null;
            if (_anchor is null)
            {
                // Caching is active during the search, so the button's bounds and offscreen flag
                // are fetched with it.
                using (cacheRequest.Activate())
                    _anchor = AutomationElement.FromHandle((nint)window.Handle).FindFirst(
                        TreeScope.Descendants,
                        new AndCondition(
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                            new PropertyCondition(AutomationElement.NameProperty, "MirageViewport_" + request.Nonce)));
                _anchorNonce = request.Nonce;
                _anchorWindow = window.Handle;
            }
            if (_anchor is null)
                return Frame(window, [], request.SelectedCount, now, "waiting");
            var anchor = _anchor.GetUpdatedCache(cacheRequest);
            var box = anchor.Cached.BoundingRectangle;
            // Screen pixels per request unit: a 1500-wide box for a request width of 1000 gives
            // 1.5. A zero request size gives an infinite scale, which the next check rejects.
            double scaleX = box.Width / request.Width;
            double scaleY = box.Height / request.Height;
            // Rejects an anchor that is offscreen or empty, scaled outside 0.2–10, scaled unevenly
            // by more than 0.025, or lying more than 1 px outside the client area; the anchor is
            // then forgotten.
            if (anchor.Cached.IsOffscreen || box.IsEmpty ||
                !double.IsFinite(scaleX) || !double.IsFinite(scaleY) ||
                scaleX < .2 || scaleX > 10 || scaleY < .2 || scaleY > 10 ||
                Math.Abs(scaleX - scaleY) > .025 ||
                box.Left < window.Client.X - 1 || box.Top < window.Client.Y - 1 ||
                box.Right > window.Client.Right + 1 ||
                box.Bottom > window.Client.Bottom + 1)
            {
                _anchor = null;
                return Frame(window, [], request.SelectedCount, now, "waiting");
            }

            var rects = new List<ScreenRect>();
            foreach (var source in request.Rects)
            {
                // Left and top round down, right and bottom round up, so the result covers the
                // source. For example, left 100 + 10.3 × 1.5 = 115.45 floors to 115. Every edge is
                // clamped to the client area.
                int x = Math.Max(window.Client.X,
                    (int)Math.Floor(box.Left + source.X * scaleX));
                int y = Math.Max(window.Client.Y,
                    (int)Math.Floor(box.Top + source.Y * scaleY));
                int right = Math.Min(window.Client.Right,
                    (int)Math.Ceiling(box.Left + (source.X + source.Width) * scaleX));
                int bottom = Math.Min(window.Client.Bottom,
                    (int)Math.Ceiling(box.Top + (source.Y + source.Height) * scaleY));
                // Drops rectangles under 4 px in either dimension after clamping, including ones
                // clamped to nothing.
                if (right - x < 4 || bottom - y < 4) continue;
                rects.Add(new(x, y, right - x, bottom - y));
            }

            // Re-reads the foreground window; if its layout or client area changed during mapping,
            // the rectangles are discarded as "moving".
            var current = BrowserWindow.Foreground();
            return current is { } after && window.SameLayout(after) && after.Client == window.Client
                ? Frame(window, [.. rects.Distinct()], request.SelectedCount, now, "ok")
                : Frame(window, [], request.SelectedCount, now, "moving");
        }
        catch
        {
            // Any automation failure forgets the anchor so the next request searches again.
            _anchor = null;
            return Frame(window, [], request.SelectedCount, now, "waiting");
        }
    }

    /// <summary>
    /// Builds a frame from the window's handle, process id, DPI and client area plus the given
    /// rectangles, count, time and state.
    /// </summary>
    private static BrowserFrame Frame(
        BrowserWindow window,
        ScreenRect[] rects,
        int count,
        long time,
        string state) => new()
        {
            Window = window.Handle,
            ProcessId = window.ProcessId,
            Dpi = window.Dpi,
            Client = window.Client,
            Rects = rects,
            CapturedAt = time,
            SelectedCount = count,
            State = state,
        };
}
