using System.Windows.Input;

namespace BluOSWindowsTools.Services.SystemTray;

/// <summary>
/// Simple implementation of ICommand for binding UI elements
/// </summary>
internal class RelayCommand : ICommand
{
    /// <summary>
    /// A null predicate means the command can always run.
    /// </summary>
    private readonly Func<bool>? _canExecute;
    private readonly Action _execute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Nothing raises this on its own; callers must call RaiseCanExecuteChanged when their
    /// conditions change.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return _canExecute == null || _canExecute();
    }

    public void Execute(object? parameter)
    {
        _execute();
    }

    /// <summary>
    /// Raises the CanExecuteChanged event to notify that command execution criteria have changed
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
