/*
 * Holds attachments as a list, each entry being a string array.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Documents
{
    public class BimAttachments
    {
        public List<string[]> Attachments { get; set; }
    }
}
