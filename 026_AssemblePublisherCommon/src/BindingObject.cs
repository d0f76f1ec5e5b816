/*
 * Base for WPF-bindable view models that raises property change notifications and reports
 * validation errors through IDataErrorInfo. Derived classes register one validator function per
 * property name; each returns an error message, or null or empty when the value is valid. The
 * whole-object checks (Error, HasErrors, TryGetError, FirstErrorField) run the validators in turn
 * and stop at the first failure, while the per-property indexer answers only when
 * IsFieldValidationEnabled is set.
 */
using Assemble.Common;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Assemble.Publisher.Common
{
    public abstract class BindingObject : INotifyPropertyChanged, IDataErrorInfo
    {
        protected static Logger Logger = LogManager.GetCurrentClassLogger();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            // Copying to a local means a handler removed on another thread after the null check
            // cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private Dictionary<string, Func<string>> validators = new Dictionary<string, Func<string>>(StringComparer.CurrentCultureIgnoreCase);

        protected void AddValidator(string propertyName, Func<string> validator)
        {
            Guard.NotNullOrEmpty(propertyName, nameof(propertyName));
            Guard.NotNull(validator, nameof(validator));

            // Keys compare case-insensitively under the current culture, and registering a name
            // again replaces the earlier validator.
            validators[propertyName] = validator;
        }

        public bool HasErrors { get
        {
            return !string.IsNullOrEmpty(((IDataErrorInfo)this).Error);
        }}

        string IDataErrorInfo.Error
        {
            get
            {
                // Only the first non-empty message in dictionary enumeration order is returned, so
                // when several properties fail just one message surfaces.
                foreach(var validator in validators.Values)
                {
                    var error = validator();
                    if(!string.IsNullOrEmpty(error))
                    {
                        return error;
                    }
                }
                
                return null;
            }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // While disabled every property reports no error even if its validator fails;
                // HasErrors and TryGetError ignore this flag.
                if(IsFieldValidationEnabled)
                {
                    Func<string> validator;
                    if(validators.TryGetValue(columnName, out validator))
                    {
                        return validator();
                    }
                }

                return null;
            }
        }

        public bool TryGetError(out string error)
        {
            foreach(var kvp in validators)
            {
                string result = kvp.Value();
                if(!string.IsNullOrEmpty(result))
                {
                    error = result;
                    return true;
                }
            }

            error = null;
            return false;
        }

        public string FirstErrorField
        {
            get
            {
                foreach(var kvp in validators)
                {
                    string result = kvp.Value();
                    if(!string.IsNullOrEmpty(result))
                    {
                        return kvp.Key;
                    }
                }

                return null;
            }
        }

        public bool IsFieldValidationEnabled { get; set; }         
    }
}
