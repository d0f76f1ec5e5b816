/*
 * Wraps the column list it is given, storing that same list rather than a copy.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Grid
{
	public class GridColumnsResponse
	{
		public GridColumnsResponse(List<GridColumn> columns)
		{
			Columns = columns;
		}

		public List<GridColumn> Columns { get; set; }
	}
}
