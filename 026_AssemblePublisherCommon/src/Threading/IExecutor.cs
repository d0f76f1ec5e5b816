using System;
using System.Threading.Tasks;

namespace Assemble.Publisher.Common.Threading
{
    /// <summary>
    /// Runs work on the thread that owns the host API or the UI.
    /// </summary>
    public interface IExecutor
    {
        Task Enqueue(Action action);
        Task<T> Enqueue<T>(Func<T> func);
        void Yield();
    }
}
