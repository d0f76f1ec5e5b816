/*
 * Stores a named data tree of a project, who last updated it and when, and an optional model
 * version.
 */
using Assemble.Domain.Core;
using System;

namespace Assemble.Domain.Entities
{
    public class DataTree: EntityObject
    {
        public string Name { get; set; }
        public int ProjectId { get; set; }
        public DateTime LastUpdatedOn { get; set; }
        public int LastUpdatedBy { get; set; }
        public int? ModelVersionId { get; set; }
    }
}
