using System.Windows.Input;

namespace Keynotes.UI.Helpers;

/// <summary>An ICommand over a delegate; RaiseCanExecuteChanged re-queries CanExecute.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        // Execute checks CanExecute again, so a call made while disabled does nothing.
        if (CanExecute(parameter)) _execute(parameter);
    }

    /// <summary>
    /// Nothing re-queries on its own; view models call this when the state behind CanExecute
    /// changes.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
