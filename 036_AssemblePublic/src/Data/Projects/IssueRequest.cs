/*
 * Request shape for creating an issue. IssueRequest wraps an Issue with a token and view and model
 * ids. An Issue carries template and object ids, status, subject, comment, form data, a
 * conversation topic, assets, a thumbnail, an assignee, a date string and an open dictionary of
 * extra attributes. Assets and viewpoints nest inside both the issue and its conversation topic.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    public class IssueRequest
    {
        public Issue Issue { get; set; }
        public string Token { get; set; }
        public int ViewId { get; set; }
        public int ModelId { get; set; }
    }
    public class Issue
    {

        /// <summary>
        /// The list is created with the issue and exposed through a get-only property. Callers fill
        /// it by adding items, and they cannot replace it.
        /// </summary>
        private List<Asset> _assets = new List<Asset>();
        /// <summary>
        /// Starts as an Assignee with Name and Email set, so AssignTo is never null. Callers change
        /// its fields rather than swapping the object.
        /// </summary>
        private Assignee _assignTo = new Assignee
        {
            Name = "",
            Email = ""
        };

        /// <summary>
        /// A public field rather than a property. It starts as an empty dictionary.
        /// </summary>
        public Dictionary<string, string> AdditionalAttributes = new Dictionary<string, string>();

        public string TemplateId { get; set; }
        public string CustomObjectId { get; set; }
        public string Status { get; set; }

        public string Subject { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// FormData and ConversationTopic have no initializer and stay null until set.
        /// </summary>
        public List<FormDataItem> FormData { get; set; }

        public ConversationTopic ConversationTopic { get; set; }

        public List<Asset> Assets
        {
            get
            {
                return _assets;
            }
        }

        public string Thumbnail { get; set; }

        public Assignee AssignTo
        {
            get
            {
                return _assignTo;
            }
        }

        /// <summary>
        /// Held as a string, so no date parsing or formatting happens in this class.
        /// </summary>
        public string DateTime { get; set; }
    }

    public class ConversationTopic
    {
        public string ConversationBody { get; set; }
        /// <summary>
        /// This list is separate from Issue.Assets and is null until assigned.
        /// </summary>
        public List<Asset> Assets { get; set; }
    }

    public class Asset
    {
        public Asset()
        {
            
        }

        public string ObjectId { get; set; }
        public ViewPoint ViewPoint { get; set; }
        public bool IsSnapshot { get; set; }
    }

    public class ViewPoint
    {
        public ViewPoint()
        {
            
        }
        public string Caption { get; set; }

        public string Id { get; set; }

        public string ImageDataUrl { get; set; }

        public string Type { get; set; }
        public string ViewPointData { get; set; }
    }

    public class FormDataItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Values are untyped objects, so the element types depend on whatever fills the list.
        /// </summary>
        public List<object> Value { get; set; }
    }
}
