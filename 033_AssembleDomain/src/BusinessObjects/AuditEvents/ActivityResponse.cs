/*
 * Holds one batch of activity events together with the EventsFilter kept in Next.
 */
using Assemble.Public.Data;
using System.Collections.Generic;

namespace Assemble.Domain.BusinessObjects.AuditEvents
{
    public class ActivityResponse
    {
        public EventsFilter Next { get; set; }
        public List<ActivityEvent> Events { get; set; }
    }
}
