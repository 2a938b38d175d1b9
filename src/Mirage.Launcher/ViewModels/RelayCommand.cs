using System.Windows.Input;
using Mirage.Launcher.Services;

namespace Mirage.Launcher.ViewModels;

/// <summary>A command that runs an async action; a faulted run is logged, not lost.</summary>
public sealed class RelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public async void Execute(object? parameter)
    {
        try { await execute(); }
        catch (Exception ex) { AppLog.Write("[MX-03]", ex); }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command with a parameter from the binding.</summary>
public sealed class RelayCommand<T>(Action<T?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        try { execute(parameter is T value ? value : default); }
        catch (Exception ex) { AppLog.Write("[MX-03]", ex); }
    }
}
