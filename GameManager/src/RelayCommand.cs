/*
 * Wraps a delegate as an ICommand: CanExecute always returns true, and Execute passes the command
 * parameter straight to the stored delegate.
 */
using System;
using System.Windows.Input;

namespace GameManager;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute(parameter);

    // Always executable, so the event is never raised.
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }
}
