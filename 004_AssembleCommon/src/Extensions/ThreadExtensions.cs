using System;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Common.Extensions
{
    public static class ThreadExtensions
    {
        /// <summary>
        /// Runs the function on a new thread; the task ends with its result or exception.
        /// </summary>
        public static Task<T> RunAsThread<T>(Func<T> function)
        {
            var completion = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    completion.SetResult(function());
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }) { IsBackground = true };
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// Runs the function on a new STA thread and waits there for its task, so the message loop the
        /// function starts (Application.Run) runs on that thread. Awaits before that loop starts must
        /// complete without posting back to the thread.
        /// </summary>
        public static Task RunAsStaThread(Func<Task> function)
        {
            var completion = new TaskCompletionSource<bool>();
            var thread = new Thread(() =>
            {
                try
                {
                    function().GetAwaiter().GetResult();
                    completion.SetResult(true);
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }) { IsBackground = true };
            thread.TrySetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
    }
}
