/*
 * Sums viewer activity over a time window. ViewerEventsDto holds start and end times and a list of
 * EventProperty entries. Each entry pairs an action name with the number of times that action
 * occurred.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [XmlRoot("ViewerEvents")]
    [System.Serializable]
    public class ViewerEventsDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual DateTime StartTime { get; set; }
        [XmlAttribute]
        public virtual DateTime EndTime { get; set; }

        public ViewerEventsDto()
        {
            // Because the list starts empty rather than null, callers can add entries straight
            // away.
            Events = new List<EventProperty>();
        }
        /// <summary>
        /// A list of <see cref="EventProperty"/>.
        /// </summary>
        [XmlAttribute]
        public List<EventProperty> Events { get; set; }
    }

    /// <summary>
    /// When an entry is serialized on its own, it uses an Event root element name.
    /// </summary>
    [XmlRoot("Event")]
    [System.Serializable]
    public class EventProperty
    {
        /// <summary>
        /// Name of the event.
        /// </summary>
        [XmlAttribute]
        public virtual string Action { get; set; }
        /// <summary>
        /// Count of events.
        /// </summary>
        [XmlAttribute]
        public virtual int Count { get; set; }
    }
}
