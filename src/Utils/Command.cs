/*
 * Two ICommand implementations wrap delegates for view model commands. One ignores its parameter;
 * the other runs only with a parameter of type T. Neither raises CanExecuteChanged by itself: the
 * owner calls RaiseCanExecuteChanged when the condition may have changed, so bound controls query
 * CanExecute again.
 */
using System.Windows.Input;

namespace TalraRel.RLauncher.Utils;

public class Command : ICommand
{
    private readonly Action execute;
    private readonly Func<bool>? canExecute;

    public Command(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a canExecute delegate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A parameter that is not a T, such as the null Avalonia passes before CommandParameter is
/// bound, cannot execute.
/// </summary>
public class Command<T> : ICommand
{
    private readonly Action<T> execute;
    private readonly Func<T, bool>? canExecute;

    public Command(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => parameter is T value && (canExecute?.Invoke(value) ?? true);

    /// <summary>
    /// The type is checked again because callers may call Execute without asking CanExecute first.
    /// A wrong parameter does nothing.
    /// </summary>
    public void Execute(object? parameter)
    {
        if (parameter is T value)
        {
            execute(value);
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
