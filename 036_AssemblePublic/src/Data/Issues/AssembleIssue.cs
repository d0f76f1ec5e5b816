/*
 * Data shapes for issues. The full issue holds Bim360 identifiers, status and answer, assignment,
 * created, answered and closed audit fields, comments, attachments, snapshot links and permission
 * flags. The request bodies cover creating or updating an issue and adding a comment.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Public.Data.Issues
{
    public class AssembleIssue
    {
        public AssembleIssue()
        {
        }

        // Issue Details Info
        public string Bim360Id { get; set; }
        public int Bim360NumericId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }

        // Issue Status
        public string Status { get; set; }
        public string Answer { get; set; }

        // Bim360 fields
        public string AssignedToOxygenId { get; set; }
        public string AssignedToType { get; set; }

        public string CreatedByOxygenId { get; set; }
        /// <summary>
        /// CreatedAt, AnsweredAt and ClosedAt are non-nullable, so an issue that was never answered
        /// or closed holds DateTime.MinValue unless set.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        public string AnsweredByOxygenId { get; set; }
        public DateTime AnsweredAt { get; set; }

        public string ClosedByOxygenId { get; set; }
        public DateTime ClosedAt { get; set; }

        /// <summary>
        /// Integer ids kept apart from the string Bim360Id and the Bim360NumericId.
        /// </summary>
        public int Id { get; set; }

        public int ProjectId { get; set; }

        public string AssembleData { get; set; }
        public Guid? SourceThumbnailId { get; set; }
        /// <summary>
        /// The counts are stored separately from the Comments and Attachments lists, which default
        /// to null.
        /// </summary>
        public int CommentCount { get; set; }
        public int AttachmentCount { get; set; }

        public List<IssueComment> Comments { get; set; }
        public List<IssueAttachment> Attachments { get; set; }
        public List<IssueSnapshot> SnapshotRelationships { get; set; }

        public bool CanEdit { get; set; }
        public bool CanCommentAndAttach { get; set; }
        /// <summary>
        /// Permitted statuses are held as one string rather than a list.
        /// </summary>
        public string PermittedStatuses { get; set; }
    }

    public class CreateOrUpdateIssueRequest
    {
        public string Title { get; set; }
        public string Description { get; set; }

        public string Status { get; set; }
        public string Answer { get; set; }

        public string AssignedToOxygenId { get; set; }
        public string AssignedToType { get; set; }

        /// <summary>
        /// A plain int, so an absent snapshot id arrives as 0.
        /// </summary>
        public int OptionalSourceSnapshotId { get; set; }

        public string AttachmentName { get; set; }

        public string AssembleData { get; set; }
    }

    public class CreateIssueCommentRequest
    {
        public CreateIssueCommentRequest()
        {
        }

        public string CommentText { get; set; }

        /// <summary>
        /// When absent, the snapshot id defaults to 0 and the docs URN to null.
        /// </summary>
        public int OptionalSnapshotId { get; set; }
        public string OptionalDocsUrn { get; set; }

        public string AttachmentName { get; set; }
    }
}
