/*
 * Static catalog that maps audit event types to activity-feed entries. ActivityList pairs each
 * EventType with an EventInfo, which holds the kind of object affected and a feed text template.
 * ProjectActivityEvents narrows that catalog to an allow-list of project events. The templates are
 * returned as stored, with their tokens unfilled. The nested enums supply the object kinds used by
 * the entries and a separate grouping value.
 */
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Public.Data
{

    /// <summary>
    /// Serves only as a container: every member is static or nested, so no instance is needed to
    /// reach the catalog.
    /// </summary>
    public class EventGroups
    {

        /// <summary>
        /// Immutable record of one catalog entry; its properties are get-only and set only by the
        /// constructor, so an entry cannot change after it is built.
        /// </summary>
        public class EventInfo
        {
            /// <summary>
            /// The eventTemplate argument becomes ActivityFeedTemplate. Whether eventType matches
            /// the dictionary key the entry is filed under is kept consistent only by how the
            /// entries in ActivityList are written.
            /// </summary>
            public EventInfo(EventType eventType, ActivityObjectType activityObjectType, string eventTemplate)
            {
                this.EventType = eventType;
                this.ActivityObjectType = activityObjectType;
                this.ActivityFeedTemplate = eventTemplate;
            }

            /// <summary>
            /// Equals the ActivityList key this entry is stored under.
            /// </summary>
            public EventType EventType { get; }
            public ActivityObjectType ActivityObjectType { get; }
            /// <summary>
            /// Text containing angle-bracket tokens such as &lt;username&gt;, &lt;objectname&gt; or
            /// &lt;versionnumber&gt;; which tokens appear depends on the entry.
            /// </summary>
            public string ActivityFeedTemplate { get; }

        }

        /// <summary>
        /// Catalog keyed by EventType, with each entry repeating its key in EventInfo.EventType.
        /// Because this is a collection initializer, a repeated key makes Add throw while the
        /// static fields initialize, so each event may be listed only once. The three Synchronize
        /// events share one identical template, so their feed lines read the same. Looking up an
        /// unlisted event type through the indexer throws KeyNotFoundException; TryGetValue avoids
        /// that.
        /// </summary>
        public static Dictionary<EventType, EventInfo> ActivityList = new()
        {
            { EventType.CreateEstimate, new EventInfo(EventType.CreateEstimate, ActivityObjectType.Estimate, "<username> ran an estimate using property <estimatepropertyname>") },
            { EventType.CreateProject, new EventInfo(EventType.CreateProject, ActivityObjectType.Project, "<username> created this project") },
            { EventType.UpdateProject, new EventInfo(EventType.UpdateProject, ActivityObjectType.Project, "<username> updated project settings") },
            { EventType.ArchiveProject, new EventInfo(EventType.ArchiveProject, ActivityObjectType.Project, "<username> archived this project") },
            { EventType.UnarchiveProject, new EventInfo(EventType.UnarchiveProject, ActivityObjectType.Project, "<username> unarchived this project") },

            { EventType.AddProjectUser, new EventInfo(EventType.AddProjectUser, ActivityObjectType.User, "<username> added <projectusername> to this project") },
            { EventType.RemoveProjectUser, new EventInfo(EventType.RemoveProjectUser, ActivityObjectType.User, "<username> removed <projectusername> from this project") },
            { EventType.UpdateProjectUser, new EventInfo(EventType.UpdateProjectUser, ActivityObjectType.User, "<username> changed <projectusername>'s role to <rolename>") },

            { EventType.EditProjectProperty, new EventInfo(EventType.EditProjectProperty, ActivityObjectType.Property, "<username> updated the property settings on <objectname>") },
            { EventType.CreateProjectPropertyGroup, new EventInfo(EventType.CreateProjectPropertyGroup, ActivityObjectType.Group, "<username> created the group <objectname>") },
            { EventType.EditProjectPropertyGroup, new EventInfo(EventType.EditProjectPropertyGroup, ActivityObjectType.Group, "<username> changed the settings on group <objectname>") },
            { EventType.DeleteProjectPropertyGroup, new EventInfo(EventType.DeleteProjectPropertyGroup, ActivityObjectType.Group, "<username> deleted the group <objectname>") },
            { EventType.CreateProjectProperty, new EventInfo(EventType.CreateProjectProperty, ActivityObjectType.Property, "<username> created a <propertytype> property named <objectname>") },
            { EventType.DeleteProjectProperty, new EventInfo(EventType.DeleteProjectProperty, ActivityObjectType.Property, "<username> deleted the property <objectname>") },

            { EventType.CreateModel, new EventInfo(EventType.CreateModel, ActivityObjectType.Model, "<username> created the model <objectname>") },
            { EventType.UpdateModel, new EventInfo(EventType.UpdateModel, ActivityObjectType.Model, "<username> updated the model settings for <objectname>") },
            { EventType.DeleteModel, new EventInfo(EventType.DeleteModel, ActivityObjectType.Model, "<username> deleted model <objectname>") },
            { EventType.ChangeModelAlignment, new EventInfo(EventType.ChangeModelAlignment, ActivityObjectType.Model, "<username> changed the model alignment") },

            { EventType.CreateModelView, new EventInfo(EventType.CreateModelView, ActivityObjectType.View, "<username> created view <objectname>") },
            { EventType.UpdateModelView, new EventInfo(EventType.UpdateModelView, ActivityObjectType.View, "<username> updated the view settings for view <objectname>") },
            { EventType.DeleteModelView, new EventInfo(EventType.DeleteModelView, ActivityObjectType.View, "<username> deleted the view <objectname>") },
            { EventType.ImportModelView, new EventInfo(EventType.ImportModelView, ActivityObjectType.View, "<username> imported the view <objectname>") },

            { EventType.ShareView, new EventInfo(EventType.ShareView, ActivityObjectType.View, "<username> shared the view <objectname>") },
            { EventType.UnshareView, new EventInfo(EventType.UnshareView, ActivityObjectType.View, "<username> stopped sharing the view <objectname>") },
            { EventType.SaveViewAsNew, new EventInfo(EventType.SaveViewAsNew, ActivityObjectType.View, "<username> added the view <objectname>") },

            { EventType.CreateModelVersion, new EventInfo(EventType.CreateModelVersion, ActivityObjectType.Model, "<username> published version <versionnumber> of model <objectname>") },
            { EventType.UpdateModelVersion, new EventInfo(EventType.UpdateModelVersion, ActivityObjectType.Model, "<username> updated version <versionnumber> settings of model <objectname>") },
            { EventType.DeleteModelVersion, new EventInfo(EventType.DeleteModelVersion, ActivityObjectType.Model, "<username> deleted version <versionnumber> of model <objectname>") },

            { EventType.BulkUpdateFromDepotModelVersion, new EventInfo(EventType.BulkUpdateFromDepotModelVersion, ActivityObjectType.Model, "<username> imported properties to version <versionnumber> of model <objectname>") },
            { EventType.UpdateModelVersionProperties, new EventInfo(EventType.UpdateModelVersionProperties, ActivityObjectType.Model, "<username> updated properties on version <versionnumber> of model <objectname>") },

            { EventType.SynchronizeAll, new EventInfo(EventType.SynchronizeAll, ActivityObjectType.Model, "<username> synchronized properties from version <versionnumber> back to model <objectname>") },
            { EventType.SynchronizeProperties, new EventInfo(EventType.SynchronizeProperties, ActivityObjectType.Model, "<username> synchronized properties from version <versionnumber> back to model <objectname>") },
            { EventType.SynchronizeView, new EventInfo(EventType.SynchronizeView, ActivityObjectType.Model, "<username> synchronized properties from version <versionnumber> back to model <objectname>") },

            { EventType.ImportAssemblyCodes, new EventInfo(EventType.ImportAssemblyCodes, ActivityObjectType.AssemblyCodes, "<username> imported Assembly Codes for this project") },
            { EventType.RevertAssemblyCodes, new EventInfo(EventType.RevertAssemblyCodes, ActivityObjectType.AssemblyCodes, "<username> reverted Assembly Codes for this project") },

            { EventType.CreateProjectDataTree, new EventInfo(EventType.CreateProjectDataTree, ActivityObjectType.DataTree, "<username> created data tree <objectname>") },
            { EventType.UpdateProjectDataTree, new EventInfo(EventType.UpdateProjectDataTree, ActivityObjectType.DataTree, "<username> updated settings on data tree <objectname>") },
            { EventType.DeleteProjectDataTree, new EventInfo(EventType.DeleteProjectDataTree, ActivityObjectType.DataTree, "<username> deleted data tree <objectname>") },
            { EventType.ImportProjectDataTreeCodes, new EventInfo(EventType.ImportProjectDataTreeCodes, ActivityObjectType.DataTree, "<username> updated codes on data tree <objectname>") },

            { EventType.LinkDriveDocuments, new EventInfo(EventType.LinkDriveDocuments, ActivityObjectType.DocumentLinks, "<username> linked BIM 360 documents") },
            { EventType.UploadDriveFiles, new EventInfo(EventType.UploadDriveFiles, ActivityObjectType.DriveFiles, "<username> uploaded files to BIM 360") },
            { EventType.UnlinkInstancesFromDocument, new EventInfo(EventType.UnlinkInstancesFromDocument, ActivityObjectType.DocumentLinks, "<username> unlinked BIM 360 documents") },

            { EventType.CreateIssue, new EventInfo(EventType.CreateIssue, ActivityObjectType.Issue, "<username> created an issue") },
            { EventType.UpdateIssue, new EventInfo(EventType.UpdateIssue, ActivityObjectType.Issue, "<username> updated an issue") },
            { EventType.DeleteIssue, new EventInfo(EventType.DeleteIssue, ActivityObjectType.Issue, "<username> deleted an issue") },
            { EventType.AddIssueCommentOrSnapshot, new EventInfo(EventType.AddIssueCommentOrSnapshot, ActivityObjectType.Issue, "<username> added a comment or snapshot to an issue") },
            { EventType.DeleteAllIssues, new EventInfo(EventType.DeleteAllIssues, ActivityObjectType.Issues, "<username> deleted all issues") }
        };

        /// <summary>
        /// Returns the catalog entries whose keys are on the allow-list below, as a deferred LINQ
        /// query. The filter runs only when the result is enumerated, and it runs against
        /// ActivityList as it is at that moment, so later changes to the dictionary show up in the
        /// result.
        /// </summary>
        public static IEnumerable<EventInfo> ProjectActivityEvents
        {
            get
            {
                // Rebuilt on every get. It lists the same 47 events as ActivityList, so every
                // catalog entry currently passes; an event added to ActivityList but not here is
                // left out of this result.
                var validEvents = new List<EventType>()
                {
                    EventType.CreateEstimate,

                    EventType.CreateProject, EventType.UpdateProject, EventType.ArchiveProject, EventType.UnarchiveProject,

                    EventType.AddProjectUser, EventType.RemoveProjectUser, EventType.UpdateProjectUser,

                    EventType.EditProjectProperty,EventType.CreateProjectPropertyGroup,
                    EventType.EditProjectPropertyGroup, EventType.DeleteProjectPropertyGroup,
                    EventType.CreateProjectProperty, EventType.DeleteProjectProperty,

                    EventType.CreateModel, EventType.UpdateModel, EventType.DeleteModel, EventType.ChangeModelAlignment,

                    EventType.CreateModelView, EventType.UpdateModelView, EventType.DeleteModelView, EventType.ImportModelView,
                    EventType.ShareView, EventType.UnshareView, EventType.SaveViewAsNew,

                    EventType.CreateModelVersion, EventType.UpdateModelVersion, EventType.DeleteModelVersion, EventType.BulkUpdateFromDepotModelVersion,
                    EventType.UpdateModelVersionProperties,

                    EventType.SynchronizeAll, EventType.SynchronizeProperties, EventType.SynchronizeView,

                    EventType.ImportAssemblyCodes, EventType.RevertAssemblyCodes,

                    EventType.CreateProjectDataTree, EventType.UpdateProjectDataTree, EventType.DeleteProjectDataTree, EventType.ImportProjectDataTreeCodes,

                    EventType.LinkDriveDocuments, EventType.UploadDriveFiles, EventType.UnlinkInstancesFromDocument,
                    
                    EventType.CreateIssue, EventType.UpdateIssue, EventType.DeleteIssue, EventType.AddIssueCommentOrSnapshot, EventType.DeleteAllIssues
                };

                // List.Contains is a linear scan, so each entry costs up to 47 comparisons.
                // Results follow the dictionary's enumeration order, not the order of the
                // allow-list; Dictionary does not promise an order, though it usually matches
                // insertion order when nothing has been removed.
                return ActivityList.Where(p => validEvents.Contains(p.Key)).Select(p => p.Value);
            }
        }

        /// <summary>
        /// Members take the implicit values Project = 0, All = 1 and Custom = 2 in declaration
        /// order; reordering or inserting members changes those numbers wherever the enum is stored
        /// or serialized as an integer.
        /// </summary>
        public enum EventGroup
        {
            Project,
            All,
            Custom
        }

        /// <summary>
        /// Kind of object an activity concerns, set for each entry in ActivityList. Unknown is 0,
        /// so it is the value of an unassigned field of this type; adding a member anywhere but the
        /// end shifts the numbers of every member after it.
        /// </summary>
        public enum ActivityObjectType
        {
            Unknown,
            Estimate,
            Project,
            User,
            Property,
            Group,
            Model,
            ModelAlignment,
            View,
            AssemblyCodes,
            DataTree,
            /// <summary>
            /// Used by both LinkDriveDocuments and UnlinkInstancesFromDocument, while
            /// UploadDriveFiles uses DriveFiles.
            /// </summary>
            DocumentLinks,
            DriveFiles,
            /// <summary>
            /// Issue marks events on a single issue; Issues is used only by DeleteAllIssues.
            /// </summary>
            Issue,
            Issues
        }
    }
}
