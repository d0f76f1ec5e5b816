/*
 * Result of an event query: a count, a next stream position string and a list of AuditEvent.
 * EventCount is set on its own, so nothing here keeps it equal to Events.Count.
 */
using System.Collections.Generic;
using Assemble.Public.Data;

namespace Assemble.Public.Api.Events
{
    public class GetEventsResults
    {
        public int EventCount { get; set; }
        public string NextStreamPosition { get; set; }

        public List<AuditEvent> Events { get; set; }
    }
}
