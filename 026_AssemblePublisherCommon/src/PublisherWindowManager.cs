/*
 * A Caliburn.Micro window manager for publisher dialogs. A view that is not already a Window is
 * wrapped in a generated Window that sizes to its content and opens centered on screen.
 * Transparency is always turned off, and windows without an owner get one.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Caliburn.Micro;

namespace Assemble.Publisher.Common
{
public class PublisherWindowManager:WindowManager
{
    protected override Window EnsureWindow(object model, object view, bool isDialog) {
        var window = view as Window;
        if (window == null) {
            window = new Window {
                                        Content = view,
                                        SizeToContent = SizeToContent.WidthAndHeight
                                    };

            window.SetValue(View.IsGeneratedProperty, true);

            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        window.AllowsTransparency = false;

        // When no WPF owner is set, the process's main window handle is made the native owner, so
        // the dialog stays tied to the host application window even if that window is not WPF.
        if (window.Owner == null) {
            var mainWindow = Process.GetCurrentProcess().MainWindowHandle;
            var helper     = new WindowInteropHelper(window);
            helper.Owner = mainWindow;
        }


        return window;
    }
}
}
