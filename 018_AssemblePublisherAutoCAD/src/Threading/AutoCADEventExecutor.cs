/*
 * Runs queued work inside AutoCAD's command context in time-boxed batches. Each time the base
 * QueuedExecutor reports pending work, ExecuteWork posts one delegate that takes items from
 * PendingWork until the queue is empty or one second has passed since the batch began.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Assemble.Publisher.Common.Threading;

namespace Assemble.Publisher.AutoCAD.Threading;

public class AutoCADEventExecutor(CancellationToken cancellationToken) : QueuedExecutor(cancellationToken)
{
  private static readonly TimeSpan MaximumBatchDuration = TimeSpan.FromSeconds(1);

  protected override void OnWorkPending()
  {
    base.OnWorkPending();
    ExecuteWork();
  }

  private readonly object _executionLock = new();

  private Autodesk.AutoCAD.ApplicationServices.DocumentCollection DocumentManager
    => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;

  private void ExecuteWork()
  {
    lock (_executionLock)
    {
      DocumentManager.ExecuteInCommandContextAsync(
        async (obj) =>
        {
          DateTime executionStart = DateTime.Now;

          do
          {
            if (!PendingWork.TryTake(out IWork? work))
            {
              break;
            }

            // The time check follows each item, so one slow item can carry a batch past one
            // second; unfinished items remain queued.
            work.Execute();
          } while (DateTime.Now < (executionStart + MaximumBatchDuration));

          return;
        }, null);
    }
  }
}
