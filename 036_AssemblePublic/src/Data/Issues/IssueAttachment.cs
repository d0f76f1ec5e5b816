/*
 * One attachment of an issue: its Bim360 id, creator and time, name, URN and URL, and whether it
 * is a document attachment.
 */
using System;

namespace Assemble.Public.Data.Issues
{
    public class IssueAttachment
    {
        public IssueAttachment()
        {
        }

        public string Bim360AttachmentId { get; set; }
        public string CreatedByOxygenId { get; set; }
        public DateTime CreatedAt { get; set; }

        public string AttachmentName { get; set; }
        public string AttachmentUrn { get; set; }      
        public string AttachmentUrl { get; set; }

        public bool IsDocumentAttachment { get; set; }
    }
}
