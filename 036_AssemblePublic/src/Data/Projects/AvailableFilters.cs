/*
 * Containers for the filters that can be offered. One holds a single list of project-wide filters,
 * and the others hold a filter list for each version, tagged with model and version ids.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    public class AvailableProjectFilters
    {
        public AvailableProjectFilters()
        {
            // Lists start empty so callers can add to them without a null check. The setters can
            // still replace them with null.
            GlobalFilters = new List<AvailableFilter>();
        }

        public List<AvailableFilter> GlobalFilters { get; set; }
    }

    public class AvailableVersionFilters
    {
        public AvailableVersionFilters()
        {
            Versions = new List<VersionAvailableFilters>();
        }

        /// <summary>
        /// Each entry holds the filters for one version.
        /// </summary>
        public List<VersionAvailableFilters> Versions { get; set; }
    }

    public class VersionAvailableFilters
    {
        public VersionAvailableFilters()
        {
            VersionFilters = new List<AvailableFilter>();
        }

        public int ModelId { get; set; }

        public int VersionId { get; set; }

        public List<AvailableFilter> VersionFilters { get; set; }
    }
}
