using System;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api.Publishing;

namespace Assemble.Api.Services
{
	/// <summary>
	/// Runs a batch written by the CLI inside the host (implemented by the Revit add-in).
	/// </summary>
	public interface IPublishingService
	{
		event EventHandler<double> ProgressChanged;
		event EventHandler<string> TaskChanged;
		event EventHandler<int> ModelCompleted;

		Task PublishAsync(BatchInfo batch, CancellationToken cancellation);
	}
}
