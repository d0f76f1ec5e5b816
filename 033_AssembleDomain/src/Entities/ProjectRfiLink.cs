/*
 * Defines transfer shapes for links between project sources and RFI records: single links and
 * batches of links, unlink requests, lists of source or RFI ids, and stored RFI JSON keyed by id.
 */
using Assemble.Domain.Core;
using System.Collections.Generic;

namespace Assemble.Domain.Entities
{
    public class ProjectRfiLink
    {
        public ProjectRfiLink()
        {
        }
        public int ProjectId { get; set; }
        public int VersionId { get; set; }
        public long SourceId { get; set; }
        public long RfiId { get; set; }
        public string RfiLink { get; set; }
        public string RfiJSON { get; set; }
    }

    public class ProjectRfiLinks
    {
        public List<ProjectRfiLink> rfiLinks { get; set; }
    }

    public class ProjectRfiUnlink
    {
        public bool isAll { get; set; }
        public List<ProjectRfiLink> rfiLinks { get; set; }
    }

    public class ProjectRfiSources
    {
        /// <summary>
        /// Ids are held as strings here, unlike the long SourceId and RfiId on ProjectRfiLink.
        /// </summary>
        public List<string> sourceIds { get; set; }
    }

    public class ProjectRfiSyncIds
    {
        public List<string> rfiIds { get; set; }
    }

    public class ProjectRfiMeta
    {
        public long RfiId { get; set; }
        public int RfiJSONId { get; set; }
        public string RfiJSON { get; set; }
    }
}
