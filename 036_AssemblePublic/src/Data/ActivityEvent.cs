/*
 * Extends the audit event with activity details for XML and JSON output. Target and the column and
 * display name lists are kept out of JSON, and ActivityInfo is built on its first read and then
 * cached.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Public.Logging;

namespace Assemble.Public.Data
{
    [XmlRoot("Event")]
    public class ActivityEvent : AuditEvent
    {
        [JsonIgnore]
        public List<string> PropertyColumnNames => ActivityFunctions.GetPropertyColumnNames(this);
        
        [JsonIgnore]
        public override string Target { get; set; }

        public Dictionary<string, string> ActivityInfo
        {
            // Setting ActivityInfo to null makes the next read rebuild it from this event.
            get => _activityInfo ?? (_activityInfo = ActivityFunctions.GetActivityInfo(this));
            set => _activityInfo = value;
        }

        [JsonIgnore]
        public List<string> PropertyDisplayNames { get; set; } = new List<string>();

        private Dictionary<string, string> _activityInfo;

    }
}
