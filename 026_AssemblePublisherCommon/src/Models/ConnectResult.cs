/*
 * Declares three enums: the outcome of a connect, a log entry's severity, and a repository
 * connection's status.
 */
namespace Assemble.Publisher.Common.Models
{
    public enum ConnectResult
    {
        Success,
        Failure,
        IncorrectVersion
    }

    public enum LogSeverity
    {
        Error,
        Warning
    }

    /// <summary>
    /// Every status after Connected is a failure.
    /// </summary>
    public enum RepositoryConnectionStatus
    {
        /// <summary>
        /// Unknown is the first member, value zero, so it is the default of any unset status.
        /// </summary>
        Unknown,
        Connected,
        CannotConnect,
        Unauthorized,
        VersionMismatch,
        NoProjectsNotAdministrator
    }
}
