/*
 * Plain data holder for a blob's content type, content encoding and a string metadata map, all
 * null until set.
 */
using System.Collections.Generic;

namespace Assemble.Common.Data.Blobs;

public class BlobProperties
{
    public string ContentType { get; set; }
    public string ContentEncoding { get; set; }
    public Dictionary<string, string> Metadata { get; set; }
}
