/*
 * Groups the filters offered across a whole project under its project id; the constructor starts
 * GlobalFilters empty rather than null.
 */
using System.Collections.Generic;
namespace Assemble.Domain.BusinessObjects
{
    public class AvailableProjectFilters
    {
        public AvailableProjectFilters()
        {
            GlobalFilters = new List<AvailableFilter>();
        }

        public List<AvailableFilter> GlobalFilters { get; set; }
        public int ProjectId { get; set; }
    }
}
