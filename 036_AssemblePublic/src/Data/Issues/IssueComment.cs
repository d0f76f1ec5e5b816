/*
 * One issue comment: its Bim360 id, creator Oxygen id, creation time and text.
 */
using System;

namespace Assemble.Public.Data.Issues
{
    public class IssueComment
    {
        public IssueComment()
        {
        }

        public string Bim360CommentId { get; set; }
        public string CreatedByOxygenId { get; set; }
        public DateTime CreatedAt { get; set; }

        public string CommentText { get; set; }
    }
}
