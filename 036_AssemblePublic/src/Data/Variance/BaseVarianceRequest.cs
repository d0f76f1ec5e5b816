/*
 * Shared variance request settings: the version pairs to compare, a delta-only flag and extra
 * federated columns. Both collections start as empty lists, so they are not null unless a caller
 * assigns null.
 */
using Assemble.Public.Data.Grid;
using System.Collections.Generic;

namespace Assemble.Public.Data.Variance
{
    public class BaseVarianceRequest
    {
        public BaseVarianceRequest()
        {
            VersionPairs = new List<VersionPair>();
            AdditionalColumns = new List<FederatedColumn>();
        }

        public IEnumerable<VersionPair> VersionPairs { get; set; }

        public bool ShowDeltaOnly { get; set; }

        public IEnumerable<FederatedColumn> AdditionalColumns { get; set; }
    }
}
