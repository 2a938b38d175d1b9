namespace Mirage.Launcher.Services;

/// <summary>
/// إيقاف التنزيل مؤقتا: الإيقاف يلغي الرمز الحالي فتتوقف القراءة الجارية، والاستئناف يصدر رمزا جديدا ويطلق المنتظرين.
/// </summary>
public sealed class PauseGate
{
    private readonly object _lock = new();
    private CancellationTokenSource _cts = new();
    private TaskCompletionSource _resumed = NewResumed(true);

    private static TaskCompletionSource NewResumed(bool done)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (done) tcs.SetResult();
        return tcs;
    }

    public bool IsPaused { get { lock (_lock) return !_resumed.Task.IsCompleted; } }

    /// <summary>Cancelled when a pause begins.</summary>
    public CancellationToken Token { get { lock (_lock) return _cts.Token; } }

    public void Pause()
    {
        CancellationTokenSource paused;
        lock (_lock)
        {
            if (!_resumed.Task.IsCompleted) return;
            _resumed = NewResumed(false);
            paused = _cts;
        }
        paused.Cancel();
    }

    public void Resume()
    {
        TaskCompletionSource resumed;
        lock (_lock)
        {
            if (_resumed.Task.IsCompleted) return;
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            resumed = _resumed;
        }
        resumed.SetResult();
    }

    /// <summary>Waits until the gate is open.</summary>
    public Task WaitAsync(CancellationToken ct)
    {
        Task resumed;
        lock (_lock) resumed = _resumed.Task;
        return resumed.WaitAsync(ct);
    }
}
