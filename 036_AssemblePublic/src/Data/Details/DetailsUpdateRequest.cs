/*
 * Details request that also carries updates as string-keyed string values.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Details
{
    public class DetailsUpdateRequest : DetailsRequest
    {
        public Dictionary<string, string> Updates { get; set; }
    }
}
