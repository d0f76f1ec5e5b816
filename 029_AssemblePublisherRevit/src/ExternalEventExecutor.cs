/*
 * Runs queued work on Revit's external-event callback. When work is pending, the external event is
 * raised, and a raise result other than Accepted or Pending throws. Revit later calls Execute,
 * which, under a lock, takes and runs items for at most one second. If work remains, it raises the
 * event again, so a long queue is spread over several callbacks.
 */
using System;
using System.Threading;
using Assemble.Publisher.Common.Threading;
using Autodesk.Revit.UI;

namespace Assemble.Publisher.Revit
{
	public class ExternalEventExecutor : QueuedExecutor, IExternalEventHandler
	{
		private readonly ExternalEvent _event;
		private readonly object _executionLock = new object();
		private static readonly TimeSpan MaximumBatchDuration = TimeSpan.FromSeconds(1);

		public ExternalEventExecutor(CancellationToken cancellation)
			: base(cancellation)
		{
			_event = ExternalEvent.Create(this);
		}

		protected override void OnWorkPending()
		{
			base.OnWorkPending();
			RaiseEvent();
		}

		private void RaiseEvent()
		{
			var result = _event.Raise();

			if (result != ExternalEventRequest.Accepted
				&& result != ExternalEventRequest.Pending)
			{
				throw new InvalidOperationException("Unable to queue work to ExternalEvent: " + result);
			}

			// Force the event handler to run immediately
			System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { },
				System.Windows.Threading.DispatcherPriority.SystemIdle);
		}

		void IExternalEventHandler.Execute(UIApplication app)
		{
			lock (_executionLock)
			{
				QueuedExecutor.IWork work;
				var stop = DateTime.Now + MaximumBatchDuration;

				while (DateTime.Now < stop && PendingWork.TryTake(out work))
				{
					work.Execute();
				}

				if (PendingWork.Count > 0)
					RaiseEvent();
			}
		}

		string IExternalEventHandler.GetName()
		{
			return GetType().Name;
		}
	}
}
