/*
 * Holds the taskbar progress state and fraction for binding to a WPF taskbar item, raising a
 * change notification when either is set.
 */
using Caliburn.Micro;
using System.Linq.Expressions;
using System.Windows.Shell;

namespace Assemble.Publisher.Common.ViewModels
{
    public class TaskBarProgressViewModel : ViewModel
    {
        private TaskbarItemProgressState _state;
        public TaskbarItemProgressState State
        {
            get => _state;
            set
            {
                if (value == _state)
                    return;

                _state = value;
                NotifyOfPropertyChange(() => State);
            }
        }

        private double _value;
        public double Value
        {
            get => _value;
            set
            {
                // Unlike State, Value raises a notification on every assignment, even when the
                // number is unchanged.
                _value = value;
                NotifyOfPropertyChange(() => Value);
            }
        }
    }
}
