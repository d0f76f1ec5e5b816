/*
 * Observable list of exceptions collected during initialization, plus a FatalException. Setting
 * FatalException to a different instance raises PropertyChanged; setting the same instance raises
 * nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Assemble.Publisher.Common.Models
{
    public class InitializationErrorList : ObservableCollection<Exception>
    {
        private Exception _fatalException;

        public Exception FatalException
        {
            get { return _fatalException; }
            set
            {
                if (_fatalException != value)
                {
                    _fatalException = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("FatalException"));
                }
            }
        }
    }
}
