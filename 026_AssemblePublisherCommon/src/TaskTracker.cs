/*
 * Runs one action at a time on a background task and tracks whether it is still running. Run
 * starts a task only when none is current and no other thread is inside Run; otherwise it returns
 * at once without running anything. The action receives a ManualResetEventSlim it sets to signal
 * that it has started.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Publisher.Common
{
    public sealed class TaskTracker
    {
        private readonly Action<ManualResetEventSlim> taskAction;
        private readonly Action onCompletion;
        private readonly Sync<Task> task = new Sync<Task>();
        private readonly ManualResetEventSlim taskStarted = new ManualResetEventSlim();

        public TaskTracker(Action<ManualResetEventSlim> action, Action onCompletion = null)
        {
            this.taskAction = action;
            this.onCompletion = onCompletion;
        }

        public void Run(bool async = true)
        {
            if (Monitor.TryEnter(task.SyncRoot))
            {
                try
                {
                    if (task.Value == null)
                    {
                        taskStarted.Reset();

                        Task runningTask = task.Value = new Task(() =>
                        {
                            try
                            {
                                taskAction(taskStarted);
                            }
                            finally
                            {
                                // Cleared before onCompletion runs, so IsRunning is already false
                                // when the callback runs, whether or not the action threw.
                                task.SyncValue = null;

                                if (onCompletion != null)
                                {
                                    onCompletion();
                                }
                            }
                        });

                        runningTask.Start();

                        // In async mode Run returns once the action sets the event; otherwise it
                        // waits for the whole task, including onCompletion.
                        if (async)
                        {
                            taskStarted.Wait();
                        }
                        else
                        {
                            runningTask.Wait();
                        }
                        return;
                    }
                }
                finally
                {
                    Monitor.Exit(task.SyncRoot);
                }
            }
        }

        public bool IsRunning
        {
            get { return task.SyncValue != null; }
        }
    }
}
