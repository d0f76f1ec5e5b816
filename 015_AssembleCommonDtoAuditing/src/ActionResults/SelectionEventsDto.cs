using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    /// <summary>
    /// Records selection activity for a view between StartTime and EndTime. Each source carries its
    /// own event counts.
    /// </summary>
    public class SelectionEventsDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual DateTime StartTime { get; set; }
        [XmlAttribute]
        public virtual DateTime EndTime { get; set; }

        /// <summary>
        /// The constructor sets Sources to an empty list, so a new instance never has a null list.
        /// </summary>
        public SelectionEventsDto()
        {
            Sources = new List<SelectionSource>();
        }
        /// <summary>
        /// A list of <see cref="SelectionSource"/>.
        /// </summary>
        [XmlAttribute]
        public virtual List<SelectionSource> Sources { get; set; }
    }
    /// <summary>
    /// One entry per selected item name. Select, Deselect, SelectAll and DeselectAll each count
    /// events for that name only.
    /// </summary>
    [XmlRoot("Source")]
    [System.Serializable]
    public class SelectionSource
    {
        /// <summary>
        /// The item that was selected.
        /// </summary>
        [XmlAttribute]
        public virtual string Name { get; set; }
        /// <summary>
        /// Count of events.
        /// </summary>
        [XmlAttribute]
        public virtual int Select { get; set; }
        /// <summary>
        /// Count of events.
        /// </summary>
        [XmlAttribute]
        public virtual int Deselect { get; set; }
        /// <summary>
        /// Count of events.
        /// </summary>
        [XmlAttribute]
        public virtual int SelectAll { get; set; }
        /// <summary>
        /// Count of events.
        /// </summary>
        [XmlAttribute]
        public virtual int DeselectAll { get; set; }
    }
}
