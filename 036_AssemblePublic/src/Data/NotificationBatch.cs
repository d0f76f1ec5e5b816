/*
 * Two notification records: a batch keyed by a Guid with an action, a status and request and
 * modify times, and a part holding one payload fragment with a nullable int batch id.
 */
using System;

namespace Assemble.Public.Data
{
    public class NotificationBatch
    {
        public Guid BatchId { get; set; }

        public string NotificationAction { get; set; }

        public string Status { get; set; }

        public DateTime RequestedAt { get; set; }

        public DateTime ModifiedAt { get; set; }
    }

    public class NotificationBatchPart
    {
        public int? NotificationBatchId { get; set; }

        public string NotificationObjectDtoName { get; set; }

        public string PayloadPart { get; set; }
    }
}
