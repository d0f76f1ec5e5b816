/*
 * Pairs a translation and a rotation, each an x/y/z triple. ModelAlignmentDto holds two of these,
 * as From and To.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("Alignment")]
    public class AlignmentDto
    {
        [XmlAttribute]
        public virtual AlignmentValuesDto? Translation { get; set; }

        [XmlAttribute]
        public virtual AlignmentValuesDto? Rotation { get; set; }
    }
}
