/*
 * Wraps a parameterless action as a WPF ICommand. The command parameter is ignored, and execution
 * is allowed whenever no predicate was supplied. Bindings re-query CanExecute only when
 * RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace BluOSWindowsTools.Utilities
{
    public class RelayCommand : ICommand
    {
        private readonly Func<bool>? _canExecute;
        private readonly Action _execute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            // A null action fails at construction rather than at the first Execute.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute(object? parameter)
        {
            _execute();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
