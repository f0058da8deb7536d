using System;
using System.Windows.Input;

namespace MarkdownMonster;

/// <summary>
/// A command built from two delegates, each handed the parameter and the command itself.
/// </summary>
public class CommandBase : ICommand
{
    private readonly Action<object, ICommand> _execute;
    private readonly Func<object, ICommand, bool> _canExecute;

    public CommandBase(Action<object, ICommand> execute, Func<object, ICommand, bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Raised when WPF asks all commands to check again whether they can run.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter) => _canExecute(parameter, this);

    public void Execute(object parameter) => _execute(parameter, this);
}
