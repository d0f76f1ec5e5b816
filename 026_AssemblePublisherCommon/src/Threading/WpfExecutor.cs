using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Assemble.Publisher.Common.Threading
{
    /// <summary>
    /// Runs work on a WPF dispatcher thread of its own (STA, background), so dialogs can be shown
    /// from a host that has no WPF message loop.
    /// </summary>
    public class WpfExecutor : IExecutor
    {
        protected Dispatcher Dispatcher { get; set; }

        public WpfExecutor()
        {
            using (var started = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    Dispatcher = Dispatcher.CurrentDispatcher;
                    started.Set();
                    Dispatcher.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                started.Wait();
            }
        }

        protected WpfExecutor(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        public Task Enqueue(Action action)
        {
            return Enqueue<object>(() => { action(); return null; });
        }

        public virtual Task<T> Enqueue<T>(Func<T> func)
        {
            return Dispatcher.InvokeAsync(func).Task;
        }

        /// <summary>
        /// Lets the dispatcher run what is queued at background priority and above when called on
        /// its thread.
        /// </summary>
        public void Yield()
        {
            if (Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            }
        }
    }
}
