/*
 * Asks for variance columns over a set of version pairs; the constructor starts VersionPairs as an
 * empty list rather than null.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Variance
{
    public class AvailableVarianceColumnsRequest
    {
        public AvailableVarianceColumnsRequest()
        {
            VersionPairs = new List<VersionPair>();
        }

        public IEnumerable<VersionPair> VersionPairs { get; set; }
    }
}
