using System;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Assemble.Public.Data
{
    /// <summary>
    /// Serialized as an XML element named "Event". The IpAddress and EventGroup properties are left
    /// out of JSON output.
    /// </summary>
    [XmlRoot("Event")]
    public class AuditEvent : PublicObject
    {

        /// <summary>
        /// Backing fields kept in step by the EventType setter, so that EventName always matches
        /// the current event type.
        /// </summary>
        private EventType _eventType;
        private string _eventName;



        /// <summary>
        /// Gets or sets the event ID.
        /// </summary>
        /// <value>
        /// The event ID.
        /// </value>
        public virtual string EventId { get; set; }

        /// <summary>
        /// Gets or sets the recorded.
        /// </summary>
        /// <value>
        /// The recorded.
        /// </value>
        public virtual DateTime Recorded { get; set; }

        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        /// <value>
        /// The user.
        /// </value>
        public virtual AuditUser User { get; set; }

        /// <summary>
        /// Gets or sets the IpAddress
        /// </summary>
        /// <value>
        /// The IpAddress.
        /// </value>
        [JsonIgnore]
        public virtual string IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the ClientId
        /// </summary>
        /// <value>
        /// The ClientId.
        /// </value>
        public virtual string Client { get; set; }

        /// <summary>
        /// Gets or sets the ClientVersion
        /// </summary>
        /// <value>
        /// The ClientVersion.
        /// </value>
        public virtual string ClientVersion { get; set; }

        /// <summary>
        /// Gets or sets the event code.
        /// </summary>
        /// <value>
        /// The event code.
        /// </value>
        public virtual EventType EventType
        {
            // Until the setter runs, the field holds the default value of EventType.
            get { return this._eventType; }
            set
            {
                _eventType = value;
                // Enum.GetName returns null for a value with no named member, such as a number
                // cast to EventType.
                _eventName = Enum.GetName(typeof(EventType), value);
            }
        }

        /// <summary>
        /// Gets the name of the event.
        /// </summary>
        /// <value>
        /// The name of the event.
        /// </value>
        public virtual string EventName
        {
            // Read-only, so it is set only through EventType. It stays null until EventType has
            // been assigned at least once, including during deserialization.
            get { return _eventName; }
        }

        /// <summary>
        /// Gets or sets the event time.
        /// </summary>
        /// <value>
        /// The event time.
        /// </value>
        public virtual DateTime EventTime { get; set; }

        /// <summary>
        /// Excluded from JSON like IpAddress. It is a free string, not the EventGroups.EventGroup
        /// enum.
        /// </summary>
        [JsonIgnore]
        public virtual string EventGroup { get; set; }

        /// <summary>
        /// Gets or sets the invocation source.
        /// </summary>
        /// <value>
        /// The invocation source.
        /// </value>
        public virtual string EventSource { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public virtual EventResult Result { get; set; }

        /// <summary>
        /// Gets or sets the result text.
        /// </summary>
        /// <value>
        /// The result text.
        /// </value>
        public virtual string ResultText { get; set; }

        /// <summary>
        /// Gets or sets other infomation about the event such
        /// as the name and ID of an object which was created or manipulated.
        /// Application-level interpretation of this field is encouraged.
        /// </summary>
        /// <value>
        /// The target.
        /// </value>
        public virtual string Target { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditEvent"/> class.
        /// </summary>
        public AuditEvent()
        {
        }

    }
}
