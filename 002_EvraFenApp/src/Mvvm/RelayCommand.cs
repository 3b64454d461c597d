/*
 * The commands the views bind to. RelayCommand runs an action, with or without the binding's
 * parameter; AsyncCommand runs a task and stays disabled while it runs. Both read their condition
 * on each CanExecute, and Refresh tells the bound controls to read it again.
 */
using System.Windows.Input;

namespace EvraFen.App.Mvvm;

/// <summary>A command over an action and an optional condition.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute)
    {
    }

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            _execute(parameter);
    }

    /// <summary>Asks the bound controls to read the condition again.</summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command over a task: disabled while it runs, enabled again when it ends.</summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync();

    /// <summary>Runs the task when the command can run; a second call while it runs does nothing.</summary>
    public async Task ExecuteAsync()
    {
        if (!CanExecute(null))
            return;
        _running = true;
        Refresh();
        try
        {
            await _execute();
        }
        finally
        {
            _running = false;
            Refresh();
        }
    }

    /// <summary>Asks the bound controls to read the condition again.</summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
