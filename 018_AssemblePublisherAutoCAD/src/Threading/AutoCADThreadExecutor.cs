/*
 * Drains queued work through _dispatcher whenever the base executor reports pending work, running
 * items in batches bounded by roughly one second.
 */
using NLog;
using System.Windows.Controls;
using Assemble.Publisher.Common.Threading;

namespace Assemble.Publisher.AutoCAD.Threading;

public class AutoCADThreadExecutor : QueuedExecutor
{
  private static Control syncCtrl;

  public AutoCADThreadExecutor(CancellationToken cancellation) :
    base(cancellation)
  {
  }

  private static readonly TimeSpan MaximumBatchDuration = TimeSpan.FromSeconds(1);

  protected override void OnWorkPending()
  {
    base.OnWorkPending();
    ExecuteWork();
  }

  private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  private readonly object _executionLock = new();

  private void ExecuteWork()
  {
    lock (_executionLock)
    {
      _dispatcher.InvokeAsync(() =>
      {
        DateTime executionStart = DateTime.Now;

        // A batch ends when TryTake finds the queue empty or elapsed time reaches
        // MaximumBatchDuration; the check follows each item, so at least one runs.
        do
        {
          if (!PendingWork.TryTake(out IWork? work))
          {
            break;
          }

          work.Execute();
        } while (DateTime.Now < (executionStart + MaximumBatchDuration));

        return;
      });
    }
  }
}
