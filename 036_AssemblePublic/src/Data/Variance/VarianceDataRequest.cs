/*
 * Full variance data query that builds on the base with project and view identity, a rule set,
 * optional grouping, variance filters, tree expansion position and sort settings. The constructor
 * fills VarianceFilters and RuleSet so that neither starts null.
 */
using Assemble.Public.Data.Projects;
using System.Collections.Generic;

namespace Assemble.Public.Data.Variance
{
    public class VarianceDataRequest : BaseVarianceRequest
    {
        public VarianceDataRequest()
        {
            VarianceFilters = new List<string>();
            RuleSet = new RuleSet();
        }

        public int ProjectId { get; set; }

        public string ProjectName { get; set; }

        public int ViewId { get; set; }

        public string ViewName { get; set; }

        public RuleSet RuleSet { get; set; }

        public int? GroupingId { get; set; }

        public IEnumerable<string> VarianceFilters { get; set; }

        private int? _expandLevel;
        /// <summary>
        /// Backed by a nullable field, so an unset level reads as 0; once set, the stored value is
        /// returned as given, negatives included.
        /// </summary>
        public int ExpandLevel
        {
            get
            {
                return _expandLevel ?? 0;
            }
            set
            {
                _expandLevel = value;
            }
        }

        /// <summary>
        /// 0-based, which is to say, "N_Level = 0" is the "root item"
        /// </summary>
        public int N_Level { get; set; }

        public string NodeId { get; set; }

        /// <summary>
        /// Federated column Id of the column being sorted
        /// </summary>
        public string SortFederatedId { get; set; }
        public SortDirection SortDirection { get; set; }
    }
}
