/*
 * Settable holder for an optional Id and RefId, a Type name and JSON text.
 */
using System;

namespace Assemble.Data.Interfaces;

public class JsonOptions
{
    public JsonOptions() { }
    public int? Id { get; set; }
    public int? RefId { get; set; }
    public string Type { get; set; }
    public string JSON { get; set; }

}
