/*
 * Project-level audit record for fetching one issue, noting whether its activity was included.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("FetchIssue")]
    public class FetchIssueDto : BaseProjectObject
    {
        [XmlAttribute]
        public bool IncludeActivity { get; set; }
    }
}
