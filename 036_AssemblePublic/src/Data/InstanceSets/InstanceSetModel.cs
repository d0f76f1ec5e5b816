/*
 * Describes a saved set of instances, where each member exposes a source id. MergedInstanceInSet
 * also carries the id of the source document the member came from.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Public.Data.InstanceSets
{
	public class InstanceSet
	{
		public InstanceSet()
		{
			// Starts with an empty list so that Instances is not null by default.
			Instances = new List<IHaveSourceId>();
		}

		public Guid Guid { get; set; }
		public int Id { get; set; }
		public int ModelId { get; set; }
		public int? FederatedViewId { get; set; }
		public DateTime DateModified { get; set; }
		public bool IsMerged { get; set; }
		public IEnumerable<IHaveSourceId> Instances { get; set; }
	}

	public class InstanceInSet : IHaveSourceId
	{
		public long SourceId { get; set; }
	}

	public class MergedInstanceInSet : IHaveSourceId
	{
		public long SourceId { get; set; }
		public long SourceDocumentId { get; set; }
	}
}
