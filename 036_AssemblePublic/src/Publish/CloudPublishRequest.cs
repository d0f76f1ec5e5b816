/*
 * Holds one cloud publish request: the project, hub, model, version and view identifiers, the
 * previously published view's name and phase flag, and three switches for matching inventory and
 * for skipping elements and properties.
 */
namespace Assemble.Public.Publish
{
    public class CloudPublishRequest
    {
        public string ProjectId { get; set; }

        public string Urn { get; set; }

        public string ModelName { get; set; }

        public string HubId { get; set; }

        public string VersionName { get; set; }

        public string ViewId { get; set; }

        public string PreviouslyPublishedViewName { get; set; }

        public bool PreviouslyPublishedViewIsPhase { get; set; }

        public bool MatchInventoryToView { get; set; }

        public bool SkipLinkedElements { get; set; }

        public bool SkipHiddenProperties { get; set; }
    }
}
