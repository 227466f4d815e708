/*
 * Wraps an execute delegate and an optional can-execute predicate as an ICommand for WPF bindings.
 */
using System;
using System.Windows.Input;
using System.Runtime.Versioning;

namespace NotaryRecorder
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object>? _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            // Without a predicate the command is always enabled; the parameter, even null, is
            // passed straight through.
            return _canExecute == null || _canExecute(parameter!);
        }

        public void Execute(object? parameter)
        {
            _execute(parameter!);
        }

        public event EventHandler? CanExecuteChanged
        {
            // Hooks CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own input
            // and focus changes instead of the command raising the event.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
