/*
 * Before-and-after pair of alignments, each a translation and a rotation. ChangeModelAlignmentDto
 * uses it.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ModelAlignment")]
    public class ModelAlignmentDto
    {
        [XmlAttribute]
        public virtual AlignmentDto? From { get; set; }

        [XmlAttribute]
        public virtual AlignmentDto? To { get; set; }
    }
}
