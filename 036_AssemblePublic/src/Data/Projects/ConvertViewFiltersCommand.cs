/*
 * Carries a list of version ids, which starts empty, for a view filter conversion command.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    public class ConvertViewFiltersCommand
    {
        public ConvertViewFiltersCommand()
        {
            VersionIds = new List<int>();
        }

        public List<int> VersionIds { get; set; }
    }
}
