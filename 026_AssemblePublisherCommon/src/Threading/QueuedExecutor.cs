/*
 * Holds work until some thread drains it. Enqueue wraps a func with the executor's cancellation
 * token, adds it to a blocking collection, signals OnWorkPending and returns the task of the
 * work's completion source. Yield takes and runs queued items on the calling thread until none
 * remain. Nothing queued runs until Yield is called or a subclass drains PendingWork, so a task
 * returned by Enqueue stays pending until then.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Assemble.Publisher.Common.Threading
{
    /// <summary>
    /// Queues work for the host thread; subclasses are told through OnWorkPending and drain
    /// PendingWork there. Yield runs the queued work inline on the calling (host) thread.
    /// </summary>
    public class QueuedExecutor : IExecutor
    {
        public interface IWork
        {
            void Execute();
        }

        private class Work<T> : IWork
        {
            private readonly Func<T> _func;
            private readonly CancellationToken _cancellation;
            /// <summary>
            /// Callers await this task. The Try setters keep a second completion attempt from
            /// throwing.
            /// </summary>
            public readonly TaskCompletionSource<T> Completion = new TaskCompletionSource<T>();

            public Work(Func<T> func, CancellationToken cancellation)
            {
                _func = func;
                _cancellation = cancellation;
            }

            public void Execute()
            {
                // The token is checked when the work runs, not when it is queued, so work queued
                // before cancellation still ends as cancelled if it has not run yet.
                if (_cancellation.IsCancellationRequested)
                {
                    Completion.TrySetCanceled();
                    return;
                }
                try
                {
                    Completion.TrySetResult(_func());
                }
                catch (Exception e)
                {
                    Completion.TrySetException(e);
                }
            }
        }

        /// <summary>
        /// Captured from the thread that constructs the executor, for subclasses to use.
        /// </summary>
        protected readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private readonly CancellationToken _cancellation;

        public QueuedExecutor(CancellationToken cancellation)
        {
            _cancellation = cancellation;
        }

        protected BlockingCollection<IWork> PendingWork { get; } = new BlockingCollection<IWork>();

        public Task Enqueue(Action action)
        {
            return Enqueue<object>(() => { action(); return null; });
        }

        public Task<T> Enqueue<T>(Func<T> func)
        {
            var work = new Work<T>(func, _cancellation);
            // The item is added before OnWorkPending fires, so a subclass reacting to the signal
            // always finds it in PendingWork.
            PendingWork.Add(work);
            OnWorkPending();
            return work.Completion.Task;
        }

        protected virtual void OnWorkPending()
        {
        }

        public virtual void Yield()
        {
            // TryTake with no timeout returns false as soon as the queue is empty. This also runs
            // work that is queued while earlier items execute.
            while (PendingWork.TryTake(out var work))
            {
                work.Execute();
            }
        }
    }
}
