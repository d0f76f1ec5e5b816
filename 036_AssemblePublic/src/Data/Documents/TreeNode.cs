/*
 * Node of a document tree. The constructor sets the id, display text, type, a has-children flag
 * and the project type. The settable properties carry metadata such as a base64 thumbnail, URN,
 * creation and modification details, object count, revision and version numbers, and an optionally
 * included version node.
 */
using System;

namespace Assemble.Public.Data.Documents
{
    public class TreeNode 
    {
        /// <summary>
        /// projectType defaults to an empty string. Every other metadata property keeps its default
        /// until set, so CreateTime and LastModifiedTime start as DateTime.MinValue.
        /// </summary>
        public TreeNode(string id, string text, string type, bool children, string projectType = "")
        {
            Id = id;
            Text = text;
            Type = type;
            Children = children;
            ProjectType = projectType;
        }

        public string Id { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// A flag for whether the node has child nodes, not a collection of them.
        /// </summary>
        public bool Children { get; set; }
        public string Base64Image { get; set; }
        public string Urn { get; set; }
        public DateTime CreateTime { get; set; }
        public string CreateUserName { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public string LastModifiedUserName { get; set; }
        public long ObjectCount { get; set; }
        public bool Hidden { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string VisibleTypes { get; set; }
        public string ExtType { get; set; }
        public string Description { get; set; }
        public string ProjectType { get; set; }
        public string TipVersionUrn { get; set; }
        public long Revision { get; set; }
        public long VersionNumber { get; set; }
        public string Action { get; set; }
        public TreeNode IncludedVersion { get; set; }
    }
}
