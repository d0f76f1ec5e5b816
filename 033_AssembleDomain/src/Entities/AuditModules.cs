namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The modules that could log audit results.
    /// <para>
    /// Do not alter the numerical assignments of the enums as the numbers are persisted to the database, e.g. in
    /// <c>auditresults.moduleid</c>.
    /// </para>
    /// </summary>
    public enum AuditModules
    {
        Publisher = 0,

        WebApi = 1,

        Hub = 2,

        /// <summary>
        /// Desktop add-ins.
        /// </summary>
        ICE = 3,

        /// <summary>
        /// Supplantation of the Publisher.
        /// </summary>
        WebApplication = 4,

        /// <summary>
        /// Insight Apps, not Embed Apps.
        /// </summary>
        InsightApp = 5,

        /// <summary>
        /// Embed Apps.
        /// </summary>
        SharedViewApp = 6,

        /// <summary>
        /// Assemble.ProcessManager
        /// </summary>
        ProcessManager = 7,

        /// <summary>
        /// Background model import service in Desktop add-ins.
        /// </summary>
        ModelImportService = 8,

        /// <summary>
        /// Unknown is 9, not 0, so an unset module field reads as Publisher. A new module needs an
        /// explicit value of 10 or higher.
        /// </summary>
        Unknown = 9,
        Versions,
        User,
        API
    }
}
