/*
 * Records a tracked item of a given type with a ticket, an optional user, a start time, an
 * optional completion time and a status. The generic subclass attaches a typed payload and
 * additional data. Both enums serialize to JSON as their names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Assemble.Domain.BusinessObjects;

[JsonConverter(typeof(StringEnumConverter))]
public enum DepotType
{
    Convert,
    Audit,
    ExcelImport
}

[JsonConverter(typeof(StringEnumConverter))]
public enum DepotStatus
{
    Running, Completed, Failed
}

public class DepotedItem
{
    public int Id { get; set; }
    public string Ticket { get; set; }
    public int? UserId { get; set; }
    public DateTime Started { get; set; }
    public DateTime? Completed { get; set; }
    
    public DepotStatus Status { get; set; }
    public DepotType Type { get; set; }
}

public class DepotedItemWithData<TDepotPayload, TDepotAdditionalData> : DepotedItem
{
    public TDepotPayload Payload { get; set; }
    public TDepotAdditionalData Additional { get; set; }
}
