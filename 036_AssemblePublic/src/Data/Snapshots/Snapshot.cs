/*
 * Snapshot tied to a view and a project, holding selections and the viewpoint as serialized
 * strings plus an optional thumbnail Guid.
 */
using System;

namespace Assemble.Public.Data.Snapshots
{
    public class Snapshot
    {
        public Snapshot()
        {

        }

        public int Id { get; set; }

        public int ViewId { get; set; }

        public int ProjectId { get; set; }

        public string Selections { get; set; }

        public string SerializedViewpoint { get; set; }

        public Guid? ThumbnailId { get; set; }
    }
}
