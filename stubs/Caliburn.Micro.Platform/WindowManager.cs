// A stand-in for Caliburn.Micro's WPF platform assembly (Caliburn.Micro.Platform), written from the callers: shows a view-model's view in a window.
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        Task<bool?> ShowDialogAsync(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    public class WindowManager : IWindowManager
    {
        /// <summary>
        /// Unlike Caliburn.Micro, this stub ignores the settings and sets no owner window or
        /// view-model binding.
        /// </summary>
        public virtual async Task<bool?> ShowDialogAsync(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var view = ViewLocator.LocateForModel(rootModel, null, context);
            var window = EnsureWindow(rootModel, view, true);
            window.DataContext = rootModel;
            if (rootModel is IHaveDisplayName named) { window.Title = named.DisplayName; }
            if (rootModel is IViewAware aware) { aware.AttachView(window, context); }
            if (rootModel is IActivate activate) { await activate.ActivateAsync(); }
            if (rootModel is IDeactivate deactivate) { window.Closed += async (s, e) => await deactivate.DeactivateAsync(true); }
            return window.ShowDialog();
        }

        protected virtual Window EnsureWindow(object model, object view, bool isDialog)
        {
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            window.SetValue(View.IsGeneratedProperty, !(view is Window));
            return window;
        }
    }
}
