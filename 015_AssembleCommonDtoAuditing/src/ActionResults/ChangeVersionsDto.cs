/*
 * View-level audit record for a change of version selection. Each chosen model version is a
 * SelectedVersionDto carrying model and version ids and names.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ChangeVersions")]
    public class ChangeVersionsDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual IEnumerable<SelectedVersionDto> SelectedVersions { get; set; }
    }
}
