/*
 * Three single-precision components used for both the translation and the rotation of an
 * AlignmentDto. No unit is attached to them.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("AlignmentValues")]
    public class AlignmentValuesDto
    {
        [XmlAttribute]
        public virtual float X { get; set; }

        [XmlAttribute]
        public virtual float Y { get; set; }

        [XmlAttribute]
        public virtual float Z { get; set; }
    }
}
