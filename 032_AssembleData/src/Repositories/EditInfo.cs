/*
 * Carries a takeoff together with a string-keyed map of distinct string sets and its available
 * takeoff quantities, as one object.
 */
using Assemble.Domain.Entities.Takeoff;
using System.Collections.Generic;

namespace Assemble.Data.Repositories
{
    public class EditInfo
    {
        public ITakeoff Takeoff { get; set; }

        public Dictionary<string, HashSet<string>> ProperyValues { get; set; }

        public IEnumerable<AvailableTakeoffQuantity> AvailableTakeoffQuantities { get; set; }
    }
}
