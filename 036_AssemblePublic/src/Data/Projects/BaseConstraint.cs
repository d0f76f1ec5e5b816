/*
 * An abstract base for constraints: a property name, its type, an exclusion flag, a count and a
 * list of conditions.
 */
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Public.Data.Projects
{
	public abstract class BaseConstraint
	{
		protected BaseConstraint(string property, params Condition[] conditions)
		{
			Property = property;
			// ToList copies the params array into a new list. No conditions gives an empty list,
			// and an explicit null array throws ArgumentNullException.
			Conditions = conditions.ToList();
		}

		/// <summary>
		/// This constructor leaves Conditions null.
		/// </summary>
		protected BaseConstraint()
		{
		}

		public int Count { get; set; }

		public string Property { get; set; }

		public PropertyType PropertyType { get; set; }

		public bool IsExcluded { get; set; }

		public List<Condition> Conditions { get; set; }
	}
}
