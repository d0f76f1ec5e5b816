/*
 * Hangfire job contract taking the process manager's sheet-conversion parameters, queued on
 * "convert_sheets_to_scz" with no retries, and deleted without logged retry events when it fails.
 */
using Hangfire;
using Hangfire.Server;
using System.Threading.Tasks;

namespace ProcessManager.Jobs.Sheets;

[Queue("convert_sheets_to_scz")]
[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete, LogEvents = false)]
public interface IConvertSheetsJob
{
    Task ExecuteAsync(ConvertSheetsParameters parameters, PerformContext context);
}
