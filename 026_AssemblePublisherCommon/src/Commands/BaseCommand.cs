using System;
using System.Windows.Input;

namespace Assemble.Publisher.Common.Commands
{
    /// <summary>
    /// Ribbon command of a host: always enabled, Execute supplied by the subclass.
    /// </summary>
    public abstract class BaseCommand : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        public abstract void Execute(object parameter);
    }
}
