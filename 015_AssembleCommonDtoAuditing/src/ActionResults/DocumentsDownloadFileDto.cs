/*
 * Project-level audit record for a document download, with a single boolean State flag.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("DocumentsDownloadFile")]
    public class DocumentsDownloadFileDto : BaseProjectObject
    {
        [XmlAttribute]
        public bool State { get; set; }
    }
}
