/*
 * Extends a view record with sharing details: the share token, date, client, sharer, layout and an
 * embed setting. ChangeViewLayoutDto builds on it.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("SharedView")]
    public class SharedViewDto : ViewDto
    {
        /// <summary>
        /// These share fields mirror AddSharedViewDto. Because this type derives from ViewDto, it
        /// also carries a description and the selected models.
        /// </summary>
        [XmlAttribute]
        public Guid ShareToken { get; set; }

        [XmlAttribute]
        public DateTime SharedDate { get; set; }

        [XmlAttribute]
        public string? ClientId { get; set; }

        [XmlAttribute]
        public string? SharedByUserName { get; set; }

        [XmlAttribute]
        public int SharedByUserId { get; set; }

        [XmlAttribute]
        public virtual string? Layout { get; set; }

        [XmlAttribute]
        public virtual string? Embedded { get; set; }
    }
}
