/*
 * Links a snapshot to an issue. It records the relationship type, the related Bim360 attachment
 * and comment ids, and the snapshot's view, selections, thumbnail and viewpoint data.
 */
using System;

namespace Assemble.Public.Data.Issues
{
    public class IssueSnapshot
    {
        /// <summary>
        /// The two relationship strings, source and reply, for use with the RelationshipType field
        /// below.
        /// </summary>
        public const string SnaphotSourceRelationship = "source";
        public const string SnapshotReplyRelationship = "reply";

        public IssueSnapshot()
        {
        }

        public int Id { get; set; }

        public int IssueId { get; set; }
        public int SnapshotId { get; set; }
        public int CreatedByAssembleUserId { get; set; }
        /// <summary>
        /// The creator is recorded as an Assemble user id, unlike the Oxygen ids used on comments
        /// and attachments.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        public string RelationshipType { get; set; }

        public string Bim360AttachmentId { get; set; }
        public string Bim360CommentId { get; set; }

        public int SnapshotViewId { get; set; }
        public string SnapshotSelections { get; set; }
        public Guid? SnapshotThumbnailId { get; set; }
        public string SnapshotViewpointInfo { get; set; }
    }
}
