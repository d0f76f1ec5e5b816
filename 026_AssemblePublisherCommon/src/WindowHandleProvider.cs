using System;
using System.Diagnostics;

namespace Assemble.Publisher.Common
{
    /// <summary>
    /// Gives the native window that publisher windows are parented to.
    /// </summary>
    public interface IWindowHandleProvider
    {
        IntPtr MainWindowHandle { get; }
    }

    /// <summary>
    /// The host process's main window.
    /// </summary>
    public class StandardWindowHandleProvider : IWindowHandleProvider
    {
        public IntPtr MainWindowHandle => Process.GetCurrentProcess().MainWindowHandle;
    }
}
