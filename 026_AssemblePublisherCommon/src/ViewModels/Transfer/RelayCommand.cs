using System;
using System.Windows.Input;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    /// <summary>
    /// ICommand that forwards to delegates. Its availability is requeried through the WPF
    /// CommandManager, not raised by the command itself.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private Action<object> execute;
        private Func<object, bool>? canExecute;

        /// <summary>
        /// Raised when the command manager requeries whether commands can execute.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            // Handlers are attached to the static RequerySuggested event. WPF re-evaluates them
            // after input, so no manual raise method is needed.
            add { CommandManager.RequerySuggested += value;  }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Initializes a new instance of the RelayCommand.
        /// </summary>
        /// <param name="execute">
        /// The execution logic. IMPORTANT Cannot be NULL.
        /// </param>
        /// <param name="canExecute">
        /// The execution status logic; when null the command can always execute.
        /// </param>
        public RelayCommand(Action<object> execute, Func<object, bool>? canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Determines whether this RelayCommand can execute in its current state.
        /// </summary>
        /// <param name="parameter">
        /// Parameter used if the resources of command bindings are being used.
        /// </param>
        /// <returns>
        /// True if this command can be executed; otherwise, false.
        /// </returns>
        public bool CanExecute(object? parameter)
        {
            // A command built without a predicate can always execute, whatever the parameter is.
            return this.canExecute == null || this.canExecute(parameter);
        }

        /// <summary>
        /// Executes the RelayCommand on the current command target.
        /// </summary>
        /// <param name="parameter">
        /// Parameter used if the resources of command bindings are being used.
        /// </param>
        public void Execute(object? parameter)
        {
            // The parameter may be null even though the delegate type is not nullable. The
            // delegate has to handle null itself.
            this.execute(parameter);
        }
    }
}
