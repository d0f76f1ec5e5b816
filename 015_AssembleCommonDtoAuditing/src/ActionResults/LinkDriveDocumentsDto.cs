/*
 * Project-level audit record for linking drive documents. The links are summarised in two ways: by
 * file extension with a file count, and by category with an instance count.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("LinkDriveDocuments")]
    public class LinkDriveDocumentsDto : BaseProjectObject
    {
        [XmlAttribute]
        public virtual IEnumerable<LinkExtension> Extensions { get; set; }

        [XmlAttribute]
        public virtual IEnumerable<DriveLink> Links { get; set; }
    }

    /// <summary>
    /// One row of the per-extension summary, for example Extension "pdf" with NumFiles 3.
    /// </summary>
    [Serializable]
    [XmlRoot("Extension")]
    public class LinkExtension
    {
        [XmlAttribute]
        public string? Extension { get; set; }

        [XmlAttribute]
        public int NumFiles { get; set; }
    }

    /// <summary>
    /// One row of the per-category summary. The count here is of instances, not of files.
    /// </summary>
    [Serializable]
    [XmlRoot("DriveLink")]
    public class DriveLink
    {
        [XmlAttribute]
        public int NumInstances { get; set; }

        [XmlAttribute]
        public string? Category { get; set; }
    }
}
