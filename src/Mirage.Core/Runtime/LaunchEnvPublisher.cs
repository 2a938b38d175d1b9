using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Mirage.Core.Runtime;

/// <summary>
/// Under Wine, publish the launch's environment values to the game process in a named
/// shared-memory block per process id. For a short while afterwards, new processes of
/// the same image get their own block as well.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LaunchEnvPublisher : IDisposable
{
    public const int WatchSeconds = 15;

    /// <summary>
    /// Lazy runs the detection once and is thread-safe by default, so concurrent first calls make
    /// the native lookups only once.
    /// </summary>
    private static readonly Lazy<bool> s_underWine = new(DetectWine);

    private static readonly byte[] s_header =
        System.Text.Encoding.ASCII.GetBytes("MRGENV1\n");

    private readonly byte[] _body;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    private readonly List<MemoryMappedFile> _maps = [];
    /// <summary>
    /// A PID gets at most one block. CreateNew would throw on a name that already exists, so the
    /// direct publish and the watcher must never both try the same PID.
    /// </summary>
    private readonly HashSet<uint> _served = [];
    private readonly CancellationTokenSource _stop = new();
    private bool _disposed;

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi,
        BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern nint GetProcAddress(nint module, string name);

    /// <summary>True when running under Wine. Detected once, at first use.</summary>
    public static bool UnderWine => s_underWine.Value;

    /// <summary>PIDs alive before the launch, so that the watcher publishes only to
    /// processes that appear afterwards. Null where there is nothing to place.</summary>
    public static HashSet<int>? SnapshotIfWine()
    {
        if (!UnderWine) return null;
        var ids = new HashSet<int>();
        // Each Process holds a handle; only the id is kept and the object is disposed at once.
        try { foreach (var p in Process.GetProcesses()) using (p) ids.Add(p.Id); }
        catch { /* best effort: an empty baseline publishes to everything that appears */ }
        return ids;
    }

    /// <param name="before"><see cref="SnapshotIfWine"/> taken before the launch (null
    /// where there is nothing to place).</param>
    /// <returns>The live placement, or null when there is nothing to publish.</returns>
    public static LaunchEnvPublisher? PublishIfWine(
        uint gameProcessId, string imageName, HashSet<int>? before,
        IEnumerable<KeyValuePair<string, string?>> values, Action<string>? log = null)
    {
        if (!UnderWine) return null;
        try
        {
            var body = LaunchEnvBlock.BuildBody(values);
            // No body means nothing to publish: no publisher and no watcher.
            if (body is null) { log?.Invoke("[LE-02]"); return null; }
            var pub = new LaunchEnvPublisher(body, log);
            // A zero game PID skips the direct publish but still starts the watcher, which can
            // place the block once the process appears.
            log?.Invoke(gameProcessId != 0 && pub.Publish(gameProcessId)
                ? "[LE-01]" : "[LE-02]");
            pub.WatchForOthers(imageName, before);
            return pub;
        }
        catch { log?.Invoke("[LE-02]"); return null; }
    }

    private LaunchEnvPublisher(byte[] body, Action<string>? log)
    {
        _body = body;
        _log = log;
    }

    private bool Publish(uint processId)
    {
        lock (_gate)
        {
            // The PID is recorded before the block is created, so a failed CreateNew is not
            // retried for that PID. After Dispose nothing new is created.
            if (_disposed || !_served.Add(processId)) return false;
            MemoryMappedFile? map = null;
            try
            {
                map = MemoryMappedFile.CreateNew(
                    LaunchEnvBlock.NameFor(processId), LaunchEnvBlock.BlockSize,
                    MemoryMappedFileAccess.ReadWrite);
                using var view = map.CreateViewAccessor(
                    0, LaunchEnvBlock.BlockSize, MemoryMappedFileAccess.ReadWrite);
                // The reader stops at the first NUL that follows a valid MRGENV1 line.
                // Body first, header second: no reader can validate a half-copy.
                view.WriteArray(s_header.Length, _body, 0, _body.Length);
                view.WriteArray(0, s_header, 0, s_header.Length);
                // The handle is kept so the named block stays readable until Dispose.
                _maps.Add(map);
                return true;
            }
            catch { map?.Dispose(); return false; }
        }
    }

    private void WatchForOthers(string imageName, HashSet<int>? before)
    {
        var name = Path.GetFileNameWithoutExtension(imageName ?? "");
        // Without a baseline every matching process would look new, so nothing is watched.
        if (name.Length == 0 || before is null) return;
        var token = _stop.Token;
        _ = Task.Run(async () =>
        {
            var until = DateTime.UtcNow.AddSeconds(WatchSeconds);
            while (!token.IsCancellationRequested && DateTime.UtcNow < until)
            {
                try
                {
                    // Per-game-PID: a second game process started inside the watch gets
                    // its own placement.
                    foreach (var p in Process.GetProcessesByName(name))
                        using (p)
                        {
                            // Publish takes the lock, so a call that races Dispose returns false
                            // instead of creating a block.
                            if (!before.Contains(p.Id) && Publish((uint)p.Id))
                                _log?.Invoke("[LE-03]");
                        }
                }
                catch { /* enumeration */ }
                // Cancellation makes Delay throw; break ends the watch at once instead of waiting
                // out the 15 seconds.
                try { await Task.Delay(200, token).ConfigureAwait(false); }
                catch { break; }
            }
        });
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            try { _stop.Cancel(); } catch { /* best effort */ }
            // Named maps die with their last handle; unmap and close this one's.
            foreach (var m in _maps) { try { m.Dispose(); } catch { /* best effort */ } }
            _maps.Clear();
        }
    }

    private static bool DetectWine()
    {
        // The kernel32 imports exist only on Windows, which includes Wine.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var ntdll = GetModuleHandleW("ntdll.dll");
            if (ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero)
                return true;
            // Either Wine export is enough; the kernel32 one is checked when ntdll lacks the
            // first.
            var kernel32 = GetModuleHandleW("kernel32.dll");
            return kernel32 != IntPtr.Zero
                && GetProcAddress(kernel32, "wine_get_unix_file_name") != IntPtr.Zero;
        }
        catch { return false; }
    }
}
