/*
 * Names the two audit event streams and maps request text onto them. Both methods compare text
 * case-insensitively under the current culture. IsValid reports whether the text names either
 * stream. GetStreamType returns the matching constant, so "ADMIN_LOGS" becomes "admin_logs".
 */
using System;

namespace Assemble.Domain.BusinessObjects.AuditEvents
{
    public static class EventsApiStreamType
    {
        public const string Admin = "admin_logs";
        public const string Assemble = "assemble_admin_logs";

        public static bool IsValid(string type)
        {
            if (string.Equals(type, EventsApiStreamType.Assemble, StringComparison.CurrentCultureIgnoreCase)) 
                return true;

            if (string.Equals(type, Admin, StringComparison.CurrentCultureIgnoreCase))
                return true;

            return false;
        }

        public static string GetStreamType(string type)
        {
            if (string.Equals(type, EventsApiStreamType.Assemble, StringComparison.CurrentCultureIgnoreCase))
                return EventsApiStreamType.Assemble;

            if (string.Equals(type, Admin, StringComparison.CurrentCultureIgnoreCase))
                return Admin;

            // Null or unknown text yields an empty string, not an exception.
            return string.Empty;
        }
    }
}
