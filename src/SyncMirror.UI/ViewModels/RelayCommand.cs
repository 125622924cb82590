/*
 * Wraps delegates as ICommand objects for bindings. Execute runs the supplied action. CanExecute
 * asks the optional predicate and answers true when none was given. The owner must call
 * RaiseCanExecuteChanged so that bound controls query CanExecute again.
 */
using System;
using System.Windows.Input;

namespace SyncMirror.UI.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// As for <see cref="RelayCommand"/>, CanExecuteChanged fires when RaiseCanExecuteChanged is
    /// called, so a binding re-queries CanExecute after the predicate's state changed.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A parameter that is not a T, including null, reaches the predicate and the action as
    /// default(T). For example, a RelayCommand&lt;int&gt; bound with a string parameter sees 0.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        _canExecute?.Invoke(parameter is T value ? value : default) ?? true;

    public void Execute(object? parameter) => _execute(parameter is T value ? value : default);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
