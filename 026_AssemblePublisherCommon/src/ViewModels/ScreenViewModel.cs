/*
 * Provides a Caliburn.Micro screen base that reports validation errors to bindings through
 * INotifyDataErrorInfo. Errors live in a concurrent dictionary keyed by property name. Validate
 * rebuilds that dictionary from the data-annotation attributes on the object, and
 * AddValidationError appends single messages; both hold the same lock and raise ErrorsChanged for
 * each property they touch. The first Validate call turns on change validation, after which every
 * property notification starts another validation pass. The generic subclass adds a model whose
 * replacement refreshes all bindings.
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
    public abstract class ScreenViewModel : Screen, INotifyDataErrorInfo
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
        /// Returns null rather than an empty sequence when the property has no entry, because
        /// TryGetValue leaves the out variable at its default.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            _errors.TryGetValue(propertyName, out List<string> errors);
            return errors;
        }

        public void ClearErrors()
        {
            _errors.Clear();
        }

        public bool HasErrors => _errors.Any(kv => kv.Value != null && kv.Value.Count > 0);
        public Task ValidateAsync()
        {
            return Task.Factory.RunSafe(() => Validate());
        }

        /// <summary>
        /// Once IsChangeValidationEnabled is set, every change notification, including those from
        /// derived setters, starts a validation pass without waiting for it to finish.
        /// </summary>
        public override void NotifyOfPropertyChange(string propertyName = null)
        {
            base.NotifyOfPropertyChange(propertyName);
            if (IsChangeValidationEnabled)
            {
                ValidateAsync();
            }
        }

        /// <summary>
        /// Errors added here are replaced or dropped on the next Validate, because Validate keeps
        /// only the messages the attributes themselves return for each member.
        /// </summary>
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
        /// Error results with no member names fall out of both loops below, so object-level errors
        /// never reach the dictionary. Each result is grouped under every member it names, so one
        /// result naming A and B adds its message to both lists.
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

    public abstract class ScreenViewModel<TModel> : ScreenViewModel
        where TModel : class
    {
        protected ScreenViewModel(TModel model)
        {
            Model = model;
        }

        private TModel _model;
        public TModel Model
        {
            get => _model;
            set
            {
                if (value == _model)
                    return;

                _model = value;
                this.Refresh();
            }
        }
    }
}
