/*
 * Wraps a parameterless action and an optional predicate as an ICommand. The command parameter is
 * ignored, and CanExecuteChanged is forwarded to CommandManager.RequerySuggested so WPF re-queries
 * CanExecute on its own schedule.
 */
using System;
using System.Windows.Input;

namespace WaferUltraFinal
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always executable.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object parameter) => _execute();
    }
}
