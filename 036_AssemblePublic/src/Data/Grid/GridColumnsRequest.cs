/*
 * Carries the inputs for building grid columns: the version ids, extra columns, saved widths keyed
 * by string, and colorization settings. All three collections start empty rather than null.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Grid
{
	public class GridColumnsRequest
	{
		public GridColumnsRequest()
		{
			VersionIds = new List<int>();
			AdditionalColumns = new List<FederatedColumn>();
			ColumnWidths = new Dictionary<string, int>();
		}

		public List<int> VersionIds { get; set; }
		public List<FederatedColumn> AdditionalColumns { get; set; }
		public Dictionary<string, int> ColumnWidths { get; set; }
		public bool ColorsEnabled { get; set; }
		public string ColorizationProperty { get; set; }
	}
}
