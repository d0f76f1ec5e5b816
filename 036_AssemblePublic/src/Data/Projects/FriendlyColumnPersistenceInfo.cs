/*
 * Holds a column's display name, unit abbreviation and exclusion flag. Only DisplayName is marked
 * as a DataMember.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data.Projects
{
	public class FriendlyColumnPersistenceInfo
	{
		[DataMember]
		public string DisplayName { get; set; }

		public string UnitAbbreviation { get; set; }

		public bool IsExcluded { get; set; }
	}
}
