/*
 * Result object whose Errors property maps string keys to error messages; it stays null until
 * assigned.
 */
#nullable disable
using System.Collections.Generic;

#nullable enable

namespace Assemble.Common.Data.Blobs;

public class BlobDeleteResult
{
    public Dictionary<string, string> Errors { get; set; }
}
