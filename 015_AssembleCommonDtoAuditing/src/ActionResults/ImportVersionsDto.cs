/*
 * Project-level audit record for an import, listing the versions involved. ImportModelVersionDto
 * derives from ProjectModelVersionDto and adds a ticket plus message and error counts, so its
 * instances can sit in that same sequence.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ImportVersions")]
    public class ImportVersionsDto : BaseProjectObject
    {
        [XmlAttribute]
        public virtual IEnumerable<ProjectModelVersionDto> Versions { get; set; }
    }

    public class ImportModelVersionDto : ProjectModelVersionDto
    {
        public virtual string? Ticket { get; set; }
        public virtual int MessageCount { get; set; }
        public virtual int TotalErrorCount { get; set; }
    }
}
