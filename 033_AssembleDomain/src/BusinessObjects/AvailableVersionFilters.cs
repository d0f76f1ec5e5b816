/*
 * Holds per-version filter lists: AvailableVersionFilters wraps VersionAvailableFilters entries,
 * each tying a model id and version id to its own AvailableFilter list. Both constructors start
 * their lists empty rather than null.
 */
using System.Collections.Generic;

namespace Assemble.Domain.BusinessObjects
{
    public class AvailableVersionFilters
    {
        public AvailableVersionFilters()
        {
            Versions = new List<VersionAvailableFilters>();
        }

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
