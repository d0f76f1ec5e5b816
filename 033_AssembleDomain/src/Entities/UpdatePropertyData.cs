/*
 * Bundles property metadata, the flag set of columns to update and any removed enum values.
 */
using System.Collections.Generic;

namespace Assemble.Domain.Entities
{
    public class UpdatePropertyData
    {
        public PropertyMetadata Metadata { get; set; }
        public BucketObjectUpdateableColumns ColumnsToUpdate { get; set; }
        public IEnumerable<string> RemovedEnumValues { get; set; }
    }
}
