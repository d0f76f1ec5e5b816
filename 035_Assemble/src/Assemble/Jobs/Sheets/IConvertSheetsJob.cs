/*
 * Hangfire job contract for sheet conversion, run on the "normal" queue with no retries; a failed
 * job is deleted without logging retry events.
 */
using Hangfire;
using Hangfire.Server;
using System.Threading.Tasks;

namespace Assemble.Jobs.Sheets;

[Queue("normal")]
[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete, LogEvents = false)]
public interface IConvertSheetsJob
{
    Task ExecuteAsync(ConvertSheetsParameters parameters, PerformContext context);
}
