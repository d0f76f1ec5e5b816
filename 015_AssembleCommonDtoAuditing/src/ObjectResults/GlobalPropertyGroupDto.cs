/*
 * Audit data record wrapping one AssemblePropertyGroup. PropertyGroupDto holds the same type on
 * project fields instead.
 */
using System;
using System.Xml.Serialization;
using Assemble.Public.Data.Projects;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("GlobalPropertyGroup")]
    public class GlobalPropertyGroupDto : BaseAuditingDataObject
    {
        [XmlAttribute]
        public AssemblePropertyGroup Group { get; set; }

    }
}
