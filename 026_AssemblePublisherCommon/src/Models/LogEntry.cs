/*
 * Log line with a severity. The message goes through string.Format only when parameters are given,
 * so braces in a message with no parameters are kept as written.
 */
namespace Assemble.Publisher.Common.Models
{
    public class LogEntry
    {
        public LogEntry(LogSeverity severity, string message, params object[] parameters)
        {
            Severity = severity;
            Message = parameters != null && parameters.Length != 0 ? string.Format(message, parameters) : message;
        }

        public LogSeverity Severity { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }
}
