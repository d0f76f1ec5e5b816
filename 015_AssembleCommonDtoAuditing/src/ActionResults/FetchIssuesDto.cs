/*
 * Project-level audit record for fetching a list of issues. It keeps the view, creator, assignee
 * and status filters as strings, plus a count of issues returned.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("FetchIssues")]
    public class FetchIssuesDto : BaseProjectObject
    {
        [XmlAttribute]
        public string? ViewFilter { get; set; }
        /// <summary>
        /// Only ViewFilter carries [XmlAttribute]. These properties lack it, so XmlSerializer
        /// writes them as child elements.
        /// </summary>
        public string? CreatedByFilter { get; set; }
        public string? AssignedToFilter { get; set; }
        public string? StatusFilter { get; set; }
        public int NumIssuesReturned { get; set; }
    }
}
