/*
 * Holds one issue record with its text fields, owner, creator and last editor, and creation and
 * change dates kept as strings. The assignee, conversation topics and assets are get-only and
 * backed by objects created with the instance, so they are never null on a new object. Callers
 * fill them in place rather than replacing them.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    public class KIssueInstance
    {
        public string Subject { get; set; } = "";
        public string Comment { get; set; } = "";
        public string Status { get; set; } = "";
        public string CustomObjectId { get; set; }
        public string TemplateId { get; set; }
        public KUser Owner { get; set; }
        public KUser CreatedBy { get; set; }
        public KUser ModifiedBy { get; set; }
        public string CreationDate { get; set; }
        public string ModificationDate { get; set; }
        public string Thumbnail { get; set; } = "";
        public string FormContent { get; set; } = "";


        /// <summary>
        /// Starts with empty strings, so readers of AssignTo.Name or Email get "" before any
        /// assignment.
        /// </summary>
        private Assignee _assignTo = new Assignee() { Name = "", Email="" };
        public Assignee AssignTo => _assignTo;
        public string DateTime { get; set; }
        private List<KConversationsTopic> _conversationsTopics = new List<KConversationsTopic>();
        public List<KConversationsTopic> ConversationsTopics => _conversationsTopics;
        private List<KConversationsItem.KAsset> _assets = new List<KConversationsItem.KAsset>();
        public List<KConversationsItem.KAsset> Assets => _assets;
    }
}
