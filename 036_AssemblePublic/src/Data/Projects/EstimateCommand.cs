/*
 * Request and result shapes for version estimates. They hold an overwrite flag, version ids and a
 * column name, a list of version ids for earlier audits, and a result message.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    public class EstimateCommand
    {
        /// <summary>
        /// VersionIds is not created here, so it stays null until assigned.
        /// </summary>
        public EstimateCommand()
        {
        }

        public bool Overwrite { get; set; }

        public List<int> VersionIds { get; set; }

        public string ColumnName { get; set; }
    }

    public class PreviousEstimateAuditsCommand
    {
        public PreviousEstimateAuditsCommand()
        {
        }

        public List<int> VersionIds { get; set; }
    }

    public class EstimateResult
    {
        public string Message { get; set; }
    }
}
