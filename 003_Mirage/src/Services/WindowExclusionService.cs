using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace Mirage.Services;

/// <summary>
/// „Fenster ausblenden“: nimmt Fenster mit <c>SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE)</c> aus Aufnahmen
/// heraus, stellt sie beim Entfernen, bei Pause und beim Beenden wieder her und prüft ihren Zustand regelmäßig.
/// </summary>
internal sealed class WindowExclusionService : IDisposable
{
    private const uint WdaNone = 0x00, WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);

    private readonly DispatcherQueueTimer _timer;
    private bool _paused, _disposed;

    public WindowExclusionService()
    {
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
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
        if (applyNow && !_paused && !Apply(target, WdaExcludeFromCapture, verify))
        {
            target.State = WindowExclusionState.Failed;
            Refresh(target);
            Changed?.Invoke();
            throw new InvalidOperationException($"„{target.Title}“ konnte nicht aus Aufnahmen ausgeblendet werden (Windows-Fehler {Marshal.GetLastWin32Error()}).");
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
                item.State = Apply(item, WdaExcludeFromCapture, true) ? WindowExclusionState.Active : WindowExclusionState.Failed;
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
            if (!IsWindow(item.Handle)) state = WindowExclusionState.WindowClosed;
            else if (item.State == WindowExclusionState.Active
                     && (!GetWindowDisplayAffinity(item.Handle, out uint affinity) || affinity != WdaExcludeFromCapture))
                state = WindowExclusionState.ChangedExternally;
            if (state == item.State) continue;
            item.State = state;
            Refresh(item);
            changed = true;
            if (state == WindowExclusionState.ChangedExternally)
                Faulted?.Invoke($"„{item.Title}“ ist wieder in Aufnahmen sichtbar: ein anderes Programm hat die Einstellung geändert.");
        }
        if (changed) Changed?.Invoke();
    }

    private static bool Apply(ExcludedWindowItem item, uint affinity, bool verify) =>
        SetWindowDisplayAffinity(item.Handle, affinity)
        && (!verify || GetWindowDisplayAffinity(item.Handle, out uint actual) && actual == affinity);

    private static void Restore(ExcludedWindowItem item)
    {
        if (item.State is WindowExclusionState.Active or WindowExclusionState.ChangedExternally or WindowExclusionState.Pending
            && IsWindow(item.Handle))
            SetWindowDisplayAffinity(item.Handle, WdaNone);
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
    }
}
