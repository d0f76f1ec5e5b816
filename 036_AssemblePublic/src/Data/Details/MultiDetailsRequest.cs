/*
 * Batches several details requests into a single request body.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Details
{
    public class MultiDetailsRequest
    {
        public List<DetailsRequest> DetailsRequests { get; set; }
    }
}
