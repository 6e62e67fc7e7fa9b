/*
 * Wraps delegates as ICommand objects: the plain form ignores the command parameter, and the
 * generic form passes it on when it is a T. CanExecute is true when no predicate was given.
 * CanExecuteChanged fires only when the owner calls RaiseCanExecuteChanged, so a view model must
 * call it after any state the predicate reads has changed.
 */
using System.Windows.Input;

namespace FuelMapTuner.ViewModels;

/// <summary>An <see cref="ICommand"/> over a delegate.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>An <see cref="ICommand"/> whose delegate takes the command parameter.</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A parameter of another type, or null, reaches the predicate as default(T): an int command
    /// bound to the string "5" sees 0, not 5.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T t ? t : default) ?? true;

    public void Execute(object? parameter) => _execute(parameter is T t ? t : default);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
