/*
 * Describes a property by id, name, unit, data type and type strings, with its source from
 * DetailsPropertySources. ColumnProperty adds flags for whether the column is selected and frozen.
 */
using static Assemble.Public.Data.Details.DetailsProperty;

namespace Assemble.Public.Data.Projects
{
	public class Property
	{
		public virtual string Id { get; set; }
		public virtual string Name { get; set; }
		public virtual string Unit { get; set; }
		public virtual string DataType { get; set; }
		public virtual string Type { get; set; }
		public DetailsPropertySources Source { get; set; }
	}

	public class ColumnProperty : Property
	{
		public bool IsSelected { get; set; }
		public bool IsFrozen { get; set; }
	}
}
