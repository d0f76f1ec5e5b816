/*
 * Filter shapes. AvailableFilter adds a version id to Property. FilterRule keeps operator,
 * property, types and value all as strings. FederatedFilterGroup combines global rules with rule
 * groups for each version.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
	public class AvailableFilter : Property
	{
		public int VersionId { get; set; }
	}

	public class FilterRule
	{
		public virtual string Operator { get; set; }

		public virtual string OperatorType { get; set; }

		public virtual string Property { get; set; }

		public virtual string PropertyType { get; set; }

		public virtual string Value { get; set; }
	}

	public class FederatedFilterGroup
	{
		public FederatedFilterGroup()
		{
			// Only GlobalFilters is created here, so Versions stays null until assigned.
			GlobalFilters = new List<FilterRule>();
		}

		public List<FilterRule> GlobalFilters { get; set; }
		public List<VersionFilterGroup> Versions { get; set; }
	}

	public class VersionFilterGroup
	{
		public VersionFilterGroup()
		{
			VersionFilters = new List<FilterRule>();
		}
		public int VersionId { get; set; }
		/// <summary>
		/// Starts empty from the constructor above.
		/// </summary>
		public List<FilterRule> VersionFilters { get; set; }
	}
}
