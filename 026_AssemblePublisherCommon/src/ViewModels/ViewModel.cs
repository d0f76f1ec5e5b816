/*
 * Gives plain property-changed objects the same data-annotation validation as the screen base.
 * Errors are kept per property in a concurrent dictionary and surfaced through
 * INotifyDataErrorInfo; Validate rebuilds them under a lock shared with AddValidationError. After
 * the first Validate call, each property notification starts a new validation pass. The generic
 * subclass stores a model set once in the constructor and exposes it publicly only through the
 * IViewModel<TModel> interface.
 */
using Caliburn.Micro;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Assemble.Publisher.Common.ViewModels
{
    public abstract class ViewModel : PropertyChangedBase, INotifyDataErrorInfo
    {
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public void OnErrorsChanged(string propertyName)
        {
            var errorsChanged = ErrorsChanged;
            if (errorsChanged != null)
            {
                errorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// When nothing is stored for the name, the out variable stays null and null is returned.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            _errors.TryGetValue(propertyName, out List<string> errors);
            return errors;
        }

        public bool HasErrors => _errors.Any(kv => kv.Value != null && kv.Value.Count > 0);
        public Task ValidateAsync()
        {
            return Task.Factory.RunSafe(() => Validate());
        }

        /// <summary>
        /// Validation on change stays off until Validate has run once, unless a derived class sets
        /// IsChangeValidationEnabled, so notifications raised while a derived constructor fills in
        /// values do not start validation passes.
        /// </summary>
        public override void NotifyOfPropertyChange(string propertyName = null)
        {
            base.NotifyOfPropertyChange(propertyName);
            if (IsChangeValidationEnabled)
            {
                ValidateAsync();
            }
        }

        protected void AddValidationError<TProperty>(Expression<Func<TProperty>> property, string error)
        {
            var propertyName = ExpressionExtensions.GetMemberInfo(property).Name;

            lock (_validationLock)
            {
                _errors.GetOrAdd(propertyName, k => new List<string>()).Add(error);

                var errorsChanged = ErrorsChanged;
                if (errorsChanged != null)
                {
                    errorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
                }
            }
        }

        protected bool IsChangeValidationEnabled { get; set; }

        /// <summary>
        /// ErrorsChanged is raised inside the lock for each key removed and each key replaced, so
        /// handlers run on whatever thread runs Validate. Example: if Name had an error and the
        /// attributes now report only Age, Name is removed and announced, then Age gets a fresh
        /// list of its messages and is announced.
        /// </summary>
        public void Validate()
        {
            lock (_validationLock)
            {
                IsChangeValidationEnabled = true;

                var context = new ValidationContext(this, null, null);
                var results = new List<ValidationResult>();
                Validator.TryValidateObject(this, context, results, true);

                // remove old errors that work
                foreach (var kv in _errors.ToList())
                {
                    // if there is no error returned for a member that previously had an error, remove that error
                    if (results.All(r => r.MemberNames.All(m => m != kv.Key)))
                    {
                        _errors.TryRemove(kv.Key, out List<string> x);
                        OnErrorsChanged(kv.Key);
                    }
                }

                // add new errors
                foreach (var result in from r in results
                    from m in r.MemberNames
                    group r by m into g
                    select g)
                {
                    var entry = result.Select(r => r.ErrorMessage).ToList();
                    if (_errors.ContainsKey(result.Key))
                    {
                        _errors.TryRemove(result.Key, out List<string> x);
                    }
                    _errors.TryAdd(result.Key, entry);
                    OnErrorsChanged(result.Key);
                }
            }
        }
        private readonly ConcurrentDictionary<string, List<string>> _errors = new ConcurrentDictionary<string, List<string>>();
        private readonly object _validationLock = new object();
    }

    public abstract class ViewModel<TModel> : ViewModel, IViewModel<TModel>
        where TModel : class
    {
        protected ViewModel(TModel model)
        {
            Model = model;
        }

        /// <summary>
        /// The setter is private, so the model cannot be replaced after construction, unlike the
        /// screen base whose Model setter refreshes bindings.
        /// </summary>
        protected TModel Model { get; private set; }

        TModel IViewModel<TModel>.Model => Model;
    }
}
