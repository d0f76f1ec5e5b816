using System;
using System.Windows.Input;

namespace Assemble.Publisher.Common.UI
{
    /// <summary>
    /// Shows the wait cursor until the returned scope is disposed; nested scopes restore the cursor
    /// that was shown before them.
    /// </summary>
    public sealed class BusyCursor : IDisposable
    {
        private readonly Cursor _previous;

        private BusyCursor()
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public static IDisposable BeginBusy()
        {
            return new BusyCursor();
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previous;
        }
    }
}
