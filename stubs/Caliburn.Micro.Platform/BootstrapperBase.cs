// A stand-in for Caliburn.Micro's WPF platform assembly (Caliburn.Micro.Platform), written from the callers: hooks IoC to the container and the platform to WPF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        private bool _isInitialized;

        /// <summary>Only hosted use (useApplication: false) is written: no Application events are hooked.</summary>
        protected BootstrapperBase(bool useApplication = true)
        {
        }

        public void Initialize()
        {
            if (_isInitialized) { return; }
            _isInitialized = true;
            PlatformProvider.Current = new XamlPlatformProvider();
            foreach (var assembly in SelectAssemblies().Where(a => !AssemblySource.Instance.Contains(a)))
            {
                AssemblySource.Instance.Add(assembly);
            }
            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;
            Configure();
        }

        protected virtual void Configure() { }

        protected virtual IEnumerable<Assembly> SelectAssemblies()
        {
            return new[] { GetType().Assembly };
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service == typeof(IWindowManager) ? typeof(WindowManager) : service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            return new[] { Activator.CreateInstance(service) };
        }

        protected virtual void BuildUp(object instance) { }
    }

    /// <summary>Runs work on the WPF dispatcher and closes a screen's window by its dialog result.</summary>
    public class XamlPlatformProvider : IPlatformProvider
    {
        private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Always false in this stub, whereas Caliburn.Micro reports whether the view is open in
        /// the WPF designer.
        /// </summary>
        public bool InDesignMode => false;

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(Action action) => _dispatcher.BeginInvoke(action);

        public Task OnUIThreadAsync(Func<Task> action) => _dispatcher.CheckAccess() ? action() : _dispatcher.InvokeAsync(action).Task.Unwrap();

        public void OnUIThread(Action action)
        {
            if (_dispatcher.CheckAccess()) { action(); } else { _dispatcher.Invoke(action); }
        }

        public object GetFirstNonGeneratedView(object view) => view;

        /// <summary>
        /// Calls the handler at once, loaded or not, whereas Caliburn.Micro waits for the Loaded
        /// event of a view that has not loaded yet.
        /// </summary>
        public void ExecuteOnFirstLoad(object view, Action<object> handler) => handler(view);

        /// <summary>
        /// Also immediate here, whereas Caliburn.Micro waits for the next LayoutUpdated event.
        /// </summary>
        public void ExecuteOnLayoutUpdated(object view, Action<object> handler) => handler(view);

        public Func<System.Threading.CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            return ct =>
            {
                foreach (var window in views.OfType<Window>())
                {
                    if (dialogResult != null) { window.DialogResult = dialogResult; } else { window.Close(); }
                }
                return Task.CompletedTask;
            };
        }
    }
}
