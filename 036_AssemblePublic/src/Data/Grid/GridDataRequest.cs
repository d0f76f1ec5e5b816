/*
 * Carries a grid data query: versions, extra columns, rule set, grouping, expand level, selected
 * rows, node and sort. GridResult holds the rows sent back as dynamic objects, along with grouping
 * validity.
 */
using System.Collections.Generic;
using System.Dynamic;
using Assemble.Public.Data.Converters;
using Assemble.Public.Data.Projects;
using Newtonsoft.Json;

namespace Assemble.Public.Data.Grid
{
	public class GridDataRequest
	{
		public GridDataRequest()
		{
			VersionIds = new List<int>();
			AdditionalColumns = new List<FederatedColumn>();
			SelectedRowIds = new List<string>();
		}

		public List<int> VersionIds { get; set; }
		public List<FederatedColumn> AdditionalColumns { get; set; }
		public RuleSet RuleSet { get; set; }
		public int? GroupingId { get; set; }
		
		/// <summary>
		/// Kept nullable so that an expand level that was never set reads as 0 through ExpandLevel.
		/// </summary>
		private int? _expandLevel;

		public int ExpandLevel {
			get { return _expandLevel ?? 0; }
			set { _expandLevel = value; }
		}

		/// <summary>
		/// JSON reading and writing of the selected ids is handed to StringArrayJsonConverter
		/// instead of the default list handling.
		/// </summary>
		[JsonConverter( typeof( StringArrayJsonConverter ))]
		public IList<string> SelectedRowIds { get; set; }
		public int N_Level { get; set; }
		public string NodeId { get; set; }
		public string SortFederatedId { get; set; }
		public SortDirection SortDirection { get; set; }
		public bool ColorsEnabled { get; set; }
		public string ColorizationProperty { get; set; }
	}

	public class GridResult
	{
		public int Page { get; set; }
		public int Records { get; set; }
		public List<ExpandoObject> Rows { get; set; }
		public bool IsGroupingValid { get; set; }
		public int? IntendedGroupById { get; set; }
	}
}
