namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The kinds of operations that are audited.
    /// </summary>
    public enum AuditType
    {
        /// <summary>
        /// No member is 0, and codes are grouped by range; for example, grid operations are 2001 to
        /// 2004.
        /// </summary>
        CreateEstimate = 101,

        ImportAssemblyCodes = 801,

        ExportAssemblyCodes = 802,

        GridRunView = 2001,

        GridRunAdHoc = 2002,

        GridLoadRootData = 2003,

        GridLoadInstances = 2004,
    }
}
