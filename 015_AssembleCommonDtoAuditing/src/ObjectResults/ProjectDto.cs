/*
 * Project audit record that adds descriptive text, display and unit settings, an archive flag and
 * a user alignment to the base project fields.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("Project")]
    public class ProjectDto : BaseProjectObject
    {
        [XmlAttribute]
        public virtual string? Description { get; set; }

        [XmlAttribute]
        public virtual string? JobCode { get; set; }

        [XmlAttribute]
        public virtual string? CardColorCode { get; set; }

        [XmlAttribute]
        public virtual bool IsArchived { get; set; }

        [XmlAttribute]
        public virtual string? UnitType { get; set; }

        /// <summary>
        /// The alignment is kept as an already-serialized string, so its format is whatever the
        /// writer produced. This type does not parse it.
        /// </summary>
        [XmlAttribute]
        public virtual string? SerializedUserAlignment { get; set; }
    }
}
