/*
 * ICommand for WPF that runs a delegate, with or without the command parameter, under a busy
 * cursor. CanExecute uses the optional predicate and defaults to true.
 */
using NLog;
using System;
using System.Windows.Input;

namespace Assemble.Publisher.Common
{
    public sealed class SimpleCommand : ICommand
    {
        /// <summary>
        /// Held as object so one field can store either delegate shape; the type is tested at call
        /// time.
        /// </summary>
        private readonly object action;
        private readonly object canExecute;

        public SimpleCommand(Action action, Func<bool> canExecute = null)
        {
            this.action = action;
            this.canExecute = canExecute;
        }

        public SimpleCommand(Action<object> action, Func<object, bool> canExecute = null)
        {
            this.action = action;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            if(canExecute is Func<bool>)
            {
                return ((Func<bool>)canExecute)();
            }
            else if(canExecute is Func<object, bool>)
            {
                return ((Func<object, bool>)canExecute)(parameter);
            }

            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to RequerySuggested lets WPF re-evaluate CanExecute on focus and input
            // changes without this class raising the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // The busy cursor scope ends when the action returns or throws.
            using(UI.BusyCursor.BeginBusy())
            {
                if(action is Action)
                {
                    ((Action)action)();
                }
                else if(action is Action<object>)
                {
                    ((Action<object>)action)(parameter);
                }
            }
        }
    }
}
