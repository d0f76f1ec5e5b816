namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The outcome of a computer application operation.
    /// <para>
    /// Do not alter the numerical assignments of the enums as the numbers are persisted to the database, e.g. in
    /// <c>auditresults.resultid</c>.
    /// </para>
    /// </summary>
    public enum AuditResult
    {
        /// <summary>
        /// Success is 0, so an unset result field reads as Success.
        /// </summary>
        Success = 0,

        Failure = 1,
    }
}
