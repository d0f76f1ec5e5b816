/*
 * Two single-letter codes, one for hub and one for organization.
 */
namespace Assemble.Domain.BusinessObjects.AuditEvents
{
    public static class EventDbType
    {
        /// <summary>
        /// These are static fields, not constants, so other code can reassign them.
        /// </summary>
        public static string Hub = "H";
        public static string Organization = "O";
    }
}
