/*
 * Audit entries saying who estimated a model version, when, and under which version name. The
 * subclass adds the property and column involved.
 */
using System;

namespace Assemble.Public.Data.Projects
{
    [Serializable]
    public class ModelVersionAudit
    {
        public virtual string EstimatedBy { get; set; }
        public virtual DateTime? EstimatedOn { get; set; }
        public virtual string VersionName { get; set; }

        public virtual string FormattedEstimatedOn
        {
            get
            {
                // Null when EstimatedOn is unset. Otherwise month/day/year with a 12-hour clock,
                // where the slashes and AM/PM marker follow the current culture.
                return EstimatedOn?.ToString("MM/dd/yyyy hh:mm tt");
            }
        }
    }

    [Serializable]
    public class ModelVersionEstimateAudit : ModelVersionAudit
    {
        public virtual string PropertyName { get; set; }
        public virtual string ColumnName { get; set; }
    }
}
