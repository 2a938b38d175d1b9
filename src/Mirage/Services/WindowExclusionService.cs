using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Mirage.Browser;
using Mirage.Core;

namespace Mirage.Services;

/// <summary>
/// „Fenster ausblenden“: nimmt Fenster mit <c>SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE)</c> aus Aufnahmen
/// heraus, stellt sie beim Entfernen, bei Pause und beim Beenden wieder her und prüft ihren Zustand regelmäßig.
/// Windows setzt die Affinität nur für Fenster des eigenen Prozesses; andere Fenster deckt stattdessen eine eigene
/// Abdeckung (<see cref="OverlayManager"/>) ab, die der Prüfung jede Sekunde auf die Fenstergrenzen folgt.
/// </summary>
internal sealed class WindowExclusionService : IDisposable
{
    private const uint WdaNone = 0x00, WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out OverlayNative.Rect value, int size);
    private const int DwmwaExtendedFrameBounds = 9;

    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private readonly DispatcherQueueTimer _timer;
    /// <summary>Abgedeckte Fenster; null, solange vom Fenster nichts auf dem Bildschirm liegt (etwa minimiert).</summary>
    private readonly Dictionary<ExcludedWindowItem, Guid?> _covers = [];
    private OverlayManager? _overlays;
    private bool _paused, _disposed;
    private int _lastError;

    public WindowExclusionService()
    {
        _timer = _dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => Check();
        _timer.Start();
    }

    public ObservableCollection<ExcludedWindowItem> Windows { get; } = [];
    public event Action? Changed;
    public event Action<string>? Faulted;

    public bool HasWindows => Windows.Count > 0;
    public int ActiveCount => Windows.Count(w => w.State == WindowExclusionState.Active);

    /// <summary>
    /// Nimmt das Fenster in die Liste. <paramref name="applyNow"/>: gleich ausblenden (sonst erst beim nächsten
    /// Fortsetzen); <paramref name="verify"/>: die Affinität danach zurücklesen und einen Fehler melden, wenn Windows
    /// sie nicht übernommen hat.
    /// </summary>
    public Task AddAsync(ExcludedWindowItem target, bool applyNow, bool verify)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Windows.Any(w => w.Handle == target.Handle)) return Task.CompletedTask;
        Windows.Add(target);
        target.State = _paused ? WindowExclusionState.Paused : WindowExclusionState.Pending;
        if (applyNow && !_paused && !Apply(target, verify))
        {
            target.State = WindowExclusionState.Failed;
            Refresh(target);
            Changed?.Invoke();
            throw new InvalidOperationException($"„{target.Title}“ konnte nicht aus Aufnahmen ausgeblendet werden (Windows-Fehler {_lastError}).");
        }
        if (target.State == WindowExclusionState.Pending && applyNow) target.State = WindowExclusionState.Active;
        Refresh(target);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>„Wieder anzeigen“: macht das Fenster in Aufnahmen wieder sichtbar und nimmt es aus der Liste.</summary>
    public void Remove(ExcludedWindowItem item)
    {
        if (!Windows.Contains(item)) return;
        Restore(item);
        Windows.Remove(item);
        Changed?.Invoke();
    }

    public void Clear()
    {
        foreach (var item in Windows.ToList()) Restore(item);
        Windows.Clear();
        Changed?.Invoke();
    }

    public void SetPaused(bool paused)
    {
        if (_disposed || _paused == paused) return;
        _paused = paused;
        foreach (var item in Windows.ToList())
        {
            if (item.State is WindowExclusionState.WindowClosed) continue;
            if (paused)
            {
                Restore(item);
                item.State = WindowExclusionState.Paused;
            }
            else
                item.State = Apply(item, true) ? WindowExclusionState.Active : WindowExclusionState.Failed;
            Refresh(item);
        }
        Changed?.Invoke();
    }

    /// <summary>Prüft jede Sekunde, ob die Fenster noch bestehen und ausgeblendet sind.</summary>
    private void Check()
    {
        bool changed = false;
        foreach (var item in Windows.ToList())
        {
            var state = item.State;
            if (!OverlayNative.IsWindow(item.Handle)) state = WindowExclusionState.WindowClosed;
            else if (item.State == WindowExclusionState.Active && _covers.TryGetValue(item, out var cover))
            {
                try { _covers[item] = Cover(cover, item.Handle); }
                catch (Exception) { state = WindowExclusionState.Failed; }
            }
            else if (item.State == WindowExclusionState.Active
                     && (!OverlayNative.GetWindowDisplayAffinity(item.Handle, out uint affinity) || affinity != WdaExcludeFromCapture))
                state = WindowExclusionState.ChangedExternally;
            if (state == item.State) continue;
            Uncover(item);
            item.State = state;
            Refresh(item);
            changed = true;
            if (state == WindowExclusionState.ChangedExternally)
                Faulted?.Invoke($"„{item.Title}“ ist wieder in Aufnahmen sichtbar: ein anderes Programm hat die Einstellung geändert.");
        }
        if (changed) Changed?.Invoke();
    }

    private bool Apply(ExcludedWindowItem item, bool verify)
    {
        bool set = OverlayNative.SetWindowDisplayAffinity(item.Handle, WdaExcludeFromCapture);
        _lastError = Marshal.GetLastWin32Error();
        if (set) return !verify || OverlayNative.GetWindowDisplayAffinity(item.Handle, out uint actual) && actual == WdaExcludeFromCapture;
        // Fenster anderer Programme: die Affinität wird verweigert, also deckt eine eigene Abdeckung sie ab.
        try
        {
            _covers[item] = Cover(null, item.Handle);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Legt die Abdeckung auf die sichtbaren Grenzen des Fensters oder nimmt sie weg, wenn nichts davon zu sehen ist.</summary>
    private Guid? Cover(Guid? cover, nint hwnd)
    {
        ScreenRect? bounds = null;
        using (new BrowserWindow.PixelScope())
        {
            if (IsWindowVisible(hwnd) && DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out var r, Marshal.SizeOf<OverlayNative.Rect>()) == 0)
                bounds = BrowserWindow.OnDesktop(BrowserWindow.Desktop, r.Left, r.Top, r.Right, r.Bottom);
        }
        if (bounds is not { } rect)
        {
            if (cover is { } gone) _overlays?.Remove(gone);
            return null;
        }
        if (cover is not { } id) return Overlays().Add(rect);
        Overlays().Update(id, rect);
        return id;
    }

    private OverlayManager Overlays()
    {
        if (_overlays is not null) return _overlays;
        _overlays = new OverlayManager(null);
        // Ein Fehler der Abdeckungen trifft alle: sie werden weggenommen und die Fenster als nicht ausgeblendet gezeigt.
        _overlays.Faulted += message => _dispatcher.TryEnqueue(() =>
        {
            if (_disposed || _covers.Count == 0) return;
            foreach (var item in _covers.Keys.ToList())
            {
                Uncover(item);
                item.State = WindowExclusionState.Failed;
                Refresh(item);
            }
            Changed?.Invoke();
            Faulted?.Invoke($"Die Abdeckung der Fenster wurde unterbrochen: {message}");
        });
        return _overlays;
    }

    private void Uncover(ExcludedWindowItem item)
    {
        if (_covers.Remove(item, out var cover) && cover is { } id)
            try { _overlays?.Remove(id); } catch (Exception) { }
    }

    private void Restore(ExcludedWindowItem item)
    {
        if (_covers.ContainsKey(item)) Uncover(item);
        else if (item.State is WindowExclusionState.Active or WindowExclusionState.ChangedExternally or WindowExclusionState.Pending
            && OverlayNative.IsWindow(item.Handle))
            OverlayNative.SetWindowDisplayAffinity(item.Handle, WdaNone);
        item.State = WindowExclusionState.Restored;
    }

    /// <summary>Tauscht den Eintrag gegen sich selbst, damit die Liste seinen Text neu liest.</summary>
    private void Refresh(ExcludedWindowItem item)
    {
        int index = Windows.IndexOf(item);
        if (index >= 0) Windows[index] = item;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        foreach (var item in Windows) Restore(item);
        _overlays?.Dispose();
        _overlays = null;
    }
}
