/*
 * Turns an audit or activity event into display strings for an activity feed: a name, object type,
 * object value, relative link, filled-in template and details text. Each helper parses the event's
 * target XML itself and swallows parse failures, so a bad target just leaves the document null.
 * Every later lookup then falls back to a default. EventGroups.ActivityList maps an event type to
 * its object type and feed template. Event types missing from it fall back to Unknown, Project or
 * a generic template, depending on the helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace Assemble.Public.Data
{
    public static class ActivityFunctions
    {
        /// <summary>
        /// Collects the six feed values under fixed keys. Details are built without display names,
        /// so property-update details list raw XML element names.
        /// </summary>
        public static Dictionary<string, string> GetActivityInfo(this AuditEvent auditEvent)
        {
            var activityInfo = new Dictionary<string, string>();
            activityInfo.Add("activityName", GetActivityName(auditEvent.EventType));
            activityInfo.Add("activityObjectType", GetActivityObjectType(auditEvent.EventType));
            activityInfo.Add("activityObjectValue", GetProjectActivityObjectValue(auditEvent.EventType, auditEvent.Target));
            activityInfo.Add("activityObjectLink", GetProjectActivityObjectLink(auditEvent.EventType, auditEvent.Target));
            activityInfo.Add("activityTemplate", GetActivityTemplate(auditEvent.EventType, auditEvent.Target));
            activityInfo.Add("activityDetails", GetActivityDetails(auditEvent.EventType, auditEvent.Target));
            return activityInfo;
        }
        public static string GetActivityName(EventType eventType) => eventType.GetDescription();

        public static string GetActivityObjectType(EventType eventType)
        {
            // Event types not registered in ActivityList report Unknown; the enum member name is
            // returned as text.
            var activityObjectType = EventGroups.ActivityObjectType.Unknown;
            if (EventGroups.ActivityList.TryGetValue(eventType, out var eventInfo))
            {
                activityObjectType = eventInfo.ActivityObjectType;
            }
            return activityObjectType.ToString();
        }

        public static string GetProjectActivityObjectLink(EventType eventType, string targetData)
        {
            var url = "";
            // Delete events for models and views return no link before the target is even parsed.
            if (eventType == EventType.DeleteModel || eventType == EventType.DeleteModelView)
            {
                return "";
            }
            EventGroups.ActivityObjectType at;
            EventGroups.ActivityList.TryGetValue(eventType, out var eventInfo);
            XDocument xml = null;
            // A malformed or null target makes Parse throw. The empty catch leaves xml null, and
            // the null-conditional chains below turn that into default values.
            try
            {
                xml = XDocument.Parse(targetData);
            }
            catch
            {
            }
            // A missing ProjectId becomes "0", so both a missing id and a literal zero id produce
            // an empty link.
            var projectId = xml?.Root?.Element("ProjectId")?.Value ?? "0";
            if (projectId == "0") return "";
            // Unlike GetActivityObjectType, unregistered events default to Project here, so they
            // still link to the project page.
            at = eventInfo?.ActivityObjectType ?? EventGroups.ActivityObjectType.Project;
            switch (at)
            {
                case EventGroups.ActivityObjectType.Project:
                    url = new Uri($"../projects/{projectId}", UriKind.Relative).ToString();
                    break;
                case EventGroups.ActivityObjectType.Model:
                    // Only reached when a ProjectId was read, so xml and its root exist here. The
                    // model link is left empty when ModelId is absent.
                    var modelId = xml.Root.Element("ModelId")?.Value;
                    // Example: ProjectId 12 and ModelId 5 give "../projects/12#views/model/5".
                    if (modelId != null) url = new Uri($"../projects/{projectId}#views/model/{modelId}", UriKind.Relative).ToString();
                    break;
                case EventGroups.ActivityObjectType.View:
                    string viewId;
                    // A target whose root is FederatedView keeps its identifier in Id rather than
                    // ViewId.
                    if (xml?.Root?.Name == "FederatedView")
                    {
                        viewId = xml.Root.Element("Id")?.Value;
                    }
                    else
                    {
                        viewId = xml?.Root?.Element("ViewId")?.Value;
                    }
                    if (viewId != null) url = new Uri($"../projects/{projectId}#views/{viewId}", UriKind.Relative).ToString();
                    break;
                // Object types without a link pattern, such as Estimate or User, return the empty
                // string.
                default:
                    break;
            }
            return url;
        }

        /// <summary>
        /// Produces the label for the acted-on object. Some types get a fixed label; others read a
        /// name from the XML and fall back to a generic label when the name or the document is
        /// missing.
        /// </summary>
        public static string GetProjectActivityObjectValue(EventType eventType, string targetData)
        {
            EventGroups.ActivityObjectType at;
            EventGroups.ActivityList.TryGetValue(eventType, out var eventInfo);
            XDocument xml = null;
            try
            {
                xml = XDocument.Parse(targetData);
            }
            catch
            {
            }
            // Unregistered events fall to the default branch, which shows the project name.
            at = eventInfo?.ActivityObjectType ?? EventGroups.ActivityObjectType.Unknown;
            switch (at)
            {
                case EventGroups.ActivityObjectType.Estimate:
                    return "Estimate";
                case EventGroups.ActivityObjectType.User:
                    // Looks only for a ProjectUser child of the root. A target whose root is
                    // itself ProjectUser therefore yields "Project User".
                    return xml?.Root?.Element("ProjectUser")?.Element("UserName")?.Value ?? "Project User";
                case EventGroups.ActivityObjectType.Property:
                    return xml?.Root?.Element("Property")?.Element("Display")?.Value ?? "Property";
                case EventGroups.ActivityObjectType.Group:
                    return xml?.Root?.Element("Group")?.Element("Display")?.Value ?? "Group";
                case EventGroups.ActivityObjectType.Model:
                    return xml?.Root?.Element("ModelName")?.Value ?? "Model";
                case EventGroups.ActivityObjectType.ModelAlignment:
                    return "Model Alignment";
                case EventGroups.ActivityObjectType.View:
                    return xml?.Root?.Element("ViewName")?.Value ?? "View";
                case EventGroups.ActivityObjectType.AssemblyCodes:
                    return "Assembly Codes";
                case EventGroups.ActivityObjectType.DataTree:
                    return xml?.Root?.Element("DataTree")?.Element("Name")?.Value ?? "Data Tree";
                case EventGroups.ActivityObjectType.DocumentLinks:
                    return "Document Links";
                case EventGroups.ActivityObjectType.DriveFiles:
                    return "Drive Files";
                case EventGroups.ActivityObjectType.Issue:
                    return "Issue";
                case EventGroups.ActivityObjectType.Issues:
                    return "Issues";
                default:
                    return xml?.Root?.Element("ProjectName")?.Value ?? "Project";
            }
        }

        /// <summary>
        /// Substitutes known placeholders in the event's feed template with values from the target
        /// XML. Placeholders it does not handle, such as &lt;username&gt;, stay in the returned
        /// text.
        /// </summary>
        public static string GetActivityTemplate(EventType eventType, string targetData)
        {
            EventGroups.EventInfo eventInfo;
            EventGroups.ActivityList.TryGetValue(eventType, out eventInfo);
            // Unregistered events get the generic template.
            string activityTemplate = eventInfo?.ActivityFeedTemplate ?? "<username> performed activity";
            XDocument xml = null;
            try
            {
                xml = XDocument.Parse(targetData);
            }
            catch
            {
            }
            // Each placeholder is substituted only if the template contains it, and Replace
            // changes every occurrence. Missing values become "Role", "User", "a model file" or an
            // empty string.
            var search = "<rolename>";
            if (activityTemplate.Contains(search))
            {
                // The comparison yields bool?, so "== true" treats a null document as false. A
                // target rooted at ProjectUser holds RoleName directly; otherwise it is looked up
                // under a ProjectUser child.
                if (xml?.Root?.Name?.LocalName?.Equals("ProjectUser") == true)
                {
                    var roleName = xml?.Root?.Element("RoleName")?.Value ?? "Role";
                    activityTemplate = activityTemplate.Replace(search, roleName);
                }
                else
                {
                    var roleName = xml?.Root?.Element("ProjectUser")?.Element("RoleName")?.Value ?? "Role";
                    activityTemplate = activityTemplate.Replace(search, roleName);
                }
            }
            search = "<versionnumber>";
            if (activityTemplate.Contains(search))
            {
                // A missing VersionNumber removes the placeholder entirely, leaving surrounding
                // text such as "version " with nothing after it.
                var versionNumber = xml?.Root?.Element("VersionNumber")?.Value ?? "";
                activityTemplate = activityTemplate.Replace(search, versionNumber);
            }
            search = "<estimatepropertyname>";
            if (activityTemplate.Contains(search))
            {
                var propertyName = xml?.Root?.Element("EstimateProperty")?.Element("PropertyName")?.Value ?? "";
                activityTemplate = activityTemplate.Replace(search, propertyName);
            }
            search = "<projectusername>";
            if (activityTemplate.Contains(search))
            {
                // Same root-versus-child rule as the role name above, falling back to "User".
                if (xml?.Root?.Name?.LocalName?.Equals("ProjectUser") == true)
                {
                    var userName = xml?.Root?.Element("UserName")?.Value ?? "User";
                    activityTemplate = activityTemplate.Replace(search, userName);
                }
                else
                {
                    var userName = xml?.Root?.Element("ProjectUser")?.Element("UserName")?.Value ?? "User";
                    activityTemplate = activityTemplate.Replace(search, userName);
                }
            }
            search = "<propertytype>";
            if (activityTemplate.Contains(search))
            {
                var propertyType = xml?.Root?.Element("Property")?.Element("Type")?.Value ?? "";
                activityTemplate = activityTemplate.Replace(search, propertyType);
            }
            search = "<modelsource>";
            if (activityTemplate.Contains(search))
            {
                // Example: with no Datasource element, "<modelsource>" becomes "a model file".
                var datasource = xml?.Root?.Element("Datasource")?.Value ?? "a model file";
                activityTemplate = activityTemplate.Replace(search, datasource);
            }
            return activityTemplate;
        }

        /// <summary>
        /// Only UpdateModelVersionProperties yields names: the element names under
        /// UpdatedProperties, sorted. Other event types get an empty list.
        /// </summary>
        public static List<string> GetPropertyColumnNames(this AuditEvent auditEvent)
        {
            XDocument xml = null;
            try
            {
                xml = XDocument.Parse(auditEvent.Target);
            }
            catch
            {
            }
            if (auditEvent.EventType == EventType.UpdateModelVersionProperties)
            {
                // The null-conditional chain short-circuits through Select and ToList. An
                // unparsable target or a missing UpdatedProperties element therefore returns null,
                // not an empty list.
                return xml?.Root
                    ?.Element("UpdatedProperties")
                    ?.Elements()
                    .Select(e => e.Name.ToString())
                    .OrderBy(x => x)
                    .ToList();
            }
            return new List<string>();
        }

        public static string GetActivityDetails(this ActivityEvent activity)
        {
            // Passes the activity's stored display names, which take priority over raw element
            // names in the details text.
            return ActivityFunctions.GetActivityDetails(activity.EventType, activity.Target, activity.PropertyDisplayNames);
        }

        /// <summary>
        /// Builds extra text for three event types; every other event type returns an empty string.
        /// </summary>
        public static string GetActivityDetails(EventType eventType, string targetData, List<string> propertyDisplayNames = null)
        {
            string details = "";
            XDocument xml = null;
            try
            {
                xml = XDocument.Parse(targetData);
            }
            catch
            {
            }
            switch (eventType)
            {
                case EventType.ChangeModelAlignment:
                    // Each ModelAlignments child contributes its ModelName. A missing name is
                    // null, which Join renders as an empty entry between commas.
                    var models = xml?.Root?.Elements("ModelAlignments")
                        ?.Select(m => m.Element("ModelName")?.Value);

                    // With no document, the text ends after the colon with no model names.
                    details = $"The following models were moved: {string.Join(", ", models ?? Array.Empty<string>())}";
                    break;
                case EventType.BulkUpdateFromDepotModelVersion:
                    var changeCount = xml?.Root?.Element("PropertyChangeCount")?.Value;
                    var messageCount = xml?.Root?.Element("MessageCount")?.Value;
                    var warningCount = xml?.Root?.Element("WarningCount")?.Value;
                    // Missing counts interpolate as empty. Example: only PropertyChangeCount 3
                    // present gives "updated 3 properties and generated  warnings and  messages".
                    details = $"The import updated {changeCount} properties and generated {warningCount} warnings and {messageCount} messages";
                    break;
                case EventType.UpdateModelVersionProperties:
                    // Display names, when supplied, replace element names completely. Unlike
                    // GetPropertyColumnNames, the element names here are left in document order.
                    var propertyNames = propertyDisplayNames ??
                    xml?.Root
                    ?.Element("UpdatedProperties")
                    ?.Elements()
                    .Select(e => e.Name.ToString());
                    details = $"The following properties were updated: {string.Join(", ", propertyNames ?? Array.Empty<string>())}";
                    break;
                default:
                    break;
            }
            return details;
        }
    }
}
