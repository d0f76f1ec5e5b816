/*
 * Request parameters for loading details over one or more versions. They include an optional
 * comparison version, grouping and expand level, visibility rules, extra columns, sorting,
 * selected rows by id and level, variance filters and property group categories.
 */
using System;
using System.Collections.Generic;
using Assemble.Public.Data.Grid;
using Assemble.Public.Data.Projects;

namespace Assemble.Public.Data.Details
{
    public class DetailsRequest
    {
        public IEnumerable<int> VersionIds { get; set; }
        public int? ComparedVersionId { get; set; }
        public int? GroupingId { get; set; }
        public int ExpandLevel { get; set; }
        /// <summary>
        /// Marked obsolete, so references to it raise a build warning; the property itself remains
        /// part of the request shape.
        /// </summary>
        [Obsolete]
        public FederatedFilterGroup Filters { get; set; }
        public RuleSet VisibilityRuleSet { get; set; }
        public IEnumerable<FederatedColumn> AdditionalColumns { get; set; }
        public int? TakeoffViewId { get; set; }
        public bool IsAdHoc { get; set; }
        public string SortColumnId { get; set; }
        public List<int> SelectedRowLevels { get; set; }
        public SortDirection SortDirection { get; set; }
        public List<string> SelectedRowIds { get; set; }
        public IEnumerable<string> VarianceFilters { get; set; }
        public List<string> AssemblePropertyGroupCategories { get; set; }
    }
}
