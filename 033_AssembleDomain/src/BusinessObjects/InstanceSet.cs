/*
 * A set of instances in a model, possibly tied to a federated view and marked excluded or merged.
 * Members are InstanceInSet rows, each naming one instance by source id and source document id.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Domain.BusinessObjects
{
    public class InstanceSet
    {
        public Guid Guid { get; set; }
        public int Id { get; set; }
        public int ModelId { get; set; }
        public int? FederatedViewId { get; set; }
        public DateTime DateModified { get; set; }
        public bool IsExcluded { get; set; }
        public bool IsMerged { get; set; }
        public IEnumerable<InstanceInSet> Instances { get; set; }
    }

    public class InstanceInSet
    {
        public int InstanceSetId { get; set; }
        public long SourceId { get; set; }
        public long SourceDocumentId { get; set; }
    }
}
