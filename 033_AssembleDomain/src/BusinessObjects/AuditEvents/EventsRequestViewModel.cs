/*
 * Raw audit event query parameters as received. EventsFilter.ValidateRequest checks StreamType,
 * Limit and the dates, and splits Types and Users on commas.
 */
using System;

namespace Assemble.Domain.BusinessObjects.AuditEvents
{
    public class EventsRequestViewModel
    {
        public string StreamType { get; set; }
        public int? Limit { get; set; }
        public string StreamPosition { get; set; }
        public string? Types { get; set; }
        public DateTime? CreatedAfter { get; set; }
        public DateTime? CreatedBefore { get; set; }
        public string Users { get; set; }
        /// <summary>
        /// Lists every field, Users included.
        /// </summary>
        public override string ToString()
        {
            return $"EventsRequestViewModel StreamType:{StreamType} Limit:{Limit} StreamPosition:{StreamPosition} Types:{Types} CreatedAfter:{CreatedAfter} CreatedBefore:{CreatedBefore}, Users: {Users}";
        }
    }
}
