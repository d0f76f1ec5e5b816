/*
 * Adds a column-width map keyed by string to the base variance request, starting as an empty
 * dictionary.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Variance
{
    public class VarianceColumnsRequest : BaseVarianceRequest
    {
        public VarianceColumnsRequest()
        {
            ColumnWidths = new Dictionary<string, int>();
        }

        public Dictionary<string, int> ColumnWidths { get; set; }

    }
}
