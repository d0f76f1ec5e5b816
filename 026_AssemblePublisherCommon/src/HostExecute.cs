/*
 * Routes work through one process-wide IExecutor that Initialize sets exactly once. The async
 * methods return the executor's task, the sync methods block on it, so Initialize must run before
 * any call. Yield forwards to the executor at most once per 250 ms.
 */
using System;
using System.Threading.Tasks;
using Assemble.Publisher.Common.Threading;

namespace Assemble.Publisher.Common
{
    public static class HostExecute
    {
        private static IExecutor _Executor;
        public static void Invoke(Action action)
        {
            // Blocking with Wait, and with Result below, surfaces a failure wrapped in
            // AggregateException.
            InvokeAsync(action).Wait();
        }

        public static T Invoke<T>(Func<T> func)
        {
            return InvokeAsync(func).Result;
        }

        public static Task InvokeAsync(Action action)
        {
            return _Executor.Enqueue(action);
        }

        public static Task<T> InvokeAsync<T>(Func<T> func)
        {
            return _Executor.Enqueue(func);
        }

        public static bool IsInitialized { get { return _Executor != null; } }
        public static void Initialize(IExecutor executor)
        {
            if (_Executor != null) { throw new InvalidOperationException("Multiple calls to HostExecute.Initialize()"); }
            _Executor = executor;
        }

        private static DateTime _lastYieldTime = DateTime.MinValue;
        public static void Yield()
        {
            // _lastYieldTime starts at MinValue, so the first call yields. Of calls at 0, 100 and
            // 300 ms, the first and third yield.
            if (DateTime.Now > _lastYieldTime.AddMilliseconds(250))
            {
                _Executor.Yield();
                _lastYieldTime = DateTime.Now;
            }
        }

    }
}
