/*
 * Wraps a list of instance strings for a document.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Documents
{
    public class BimInstances
    {
        public List<string> Instances { get; set; }
    }
}
