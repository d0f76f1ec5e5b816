/*
 * Holds value lists for filters. ProjectValuesGroup holds project-wide values, and
 * VersionValuesGroup holds values for each version, tagged with version and model ids. Each
 * FilterValues pairs a string id with untyped values.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    public class ProjectValuesGroup
    {
        public ProjectValuesGroup()
        {
            // Each constructor in this file starts its list empty, so callers can add entries
            // without a null check.
            GlobalValues = new List<FilterValues>();
        }
        public List<FilterValues> GlobalValues { get; set; }
        public int ProjectId { get; set; }
    }

    public class VersionValuesGroup
    {
        public VersionValuesGroup()
        {
            Versions = new List<FilterVersionValues>();
        }

        public List<FilterVersionValues> Versions { get; set; }
    }

    public class FilterVersionValues
    {
        public FilterVersionValues()
        {
            VersionValues = new List<FilterValues>();
        }

        public int VersionId { get; set; }
        public int ModelId { get; set; }
        public List<FilterValues> VersionValues { get; set; }
    }

    public class FilterValues
    {
        public FilterValues()
        {
            Values = new List<object>();
        }

        public string Id { get; set; }
        /// <summary>
        /// Elements are untyped objects, so readers must check each value's runtime type.
        /// </summary>
        public List<object> Values { get; set; }
    }
}
