/*
 * Holds one page of grid rows under lowercase property names, with each row as an untyped
 * hashtable. GridDataSlim is a lighter form that uses string-to-string dictionaries.
 */
using System.Collections;
using System.Collections.Generic;

namespace Assemble.Public.Data.Grid
{
	public class GridData
	{
		public int page { get; set; }

		public int records { get; set; }

		public Hashtable[] rows { get; set; }

		public int total { get; set; }

		public Hashtable userdata { get; set; }

		public bool isGroupingValid { get; set; }

		public int? intendedGroupById { get; set; }
	}

	public class GridDataSlim
	{
		public int Records { get; set; }
		public List<Dictionary<string, string>> Rows { get; set; }
	}
}
