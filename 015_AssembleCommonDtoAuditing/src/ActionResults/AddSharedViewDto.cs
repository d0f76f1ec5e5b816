/*
 * Audit record for sharing a view. It meets IAuditView through ViewId and ViewName and adds the
 * share token, the date, the sharer and the layout.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("AddSharedView")]
    public class AddSharedViewDto : IAuditView
    {
        [XmlAttribute]
        public virtual int ViewId { get; set; }

        [XmlAttribute]
        public virtual string? ViewName { get; set; }

        [XmlAttribute]
        public Guid ShareToken { get; set; }

        /// <summary>
        /// DateTime is a value type, so it holds DateTime.MinValue if it is never set.
        /// </summary>
        [XmlAttribute]
        public DateTime SharedDate { get; set; }

        [XmlAttribute]
        public string? SharedByUserName { get; set; }

        [XmlAttribute]
        public int SharedByUserId { get; set; }

        [XmlAttribute]
        public virtual string? Layout { get; set; }
    }
}
