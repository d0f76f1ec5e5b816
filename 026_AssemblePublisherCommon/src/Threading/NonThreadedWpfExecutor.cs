using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Assemble.Publisher.Common.Threading
{
    /// <summary>
    /// Runs work on the dispatcher of the thread that creates it (the host's UI thread): inline when
    /// called on that thread, otherwise queued to it.
    /// </summary>
    public class NonThreadedWpfExecutor : WpfExecutor
    {
        public NonThreadedWpfExecutor() : base(Dispatcher.CurrentDispatcher)
        {
        }

        public override Task<T> Enqueue<T>(Func<T> func)
        {
            if (!Dispatcher.CheckAccess())
            {
                return base.Enqueue(func);
            }
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }
}
