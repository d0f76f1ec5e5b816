/*
 * Bundles the details of one audit occurrence, and AuditEventArgs wraps such a bundle for an
 * event. Every value except the event type is optional, and the module defaults to Unknown.
 */
using System;
using Assemble.Common.Extensions;
using Assemble.Public.Data;

namespace Assemble.Domain.Entities;

public class AuditInfo
{
    public AuditInfo(EventType type, object target = null, DateTime? eventTime = null, string source = null,
        EventResult result = null, AuditModules module = AuditModules.Unknown, int? projectId = null, string projectName = null)
    {
        Type = type;
        Target = target;
        EventTime = eventTime;
        Source = source;
        Result = result;
        Module = module;
        ProjectId = projectId;
        ProjectName = projectName;
    }

    public EventType Type { get; set; }
    /// <summary>
    /// Target is untyped, so any object can be attached.
    /// </summary>
    public object Target { get; set; }
    public DateTime? EventTime { get; set; }
    public string Source { get; set; }
    public EventResult Result { get; set; }
    public AuditModules Module { get; set; }

    public int? ProjectId { get; set; }

    public string ProjectName { get; set; }
}

public class AuditEventArgs : EventArgs
{
    /// <summary>
    /// Forwards to AuditInfo without project details, so ProjectId and ProjectName stay null on
    /// this path. Use the AuditInfo constructor to supply them.
    /// </summary>
    public AuditEventArgs(EventType type, object target = null, DateTime? eventTime = null, string source = null,
        EventResult result = null, AuditModules module = AuditModules.Unknown)
        : this(new AuditInfo(type, target, eventTime, source, result, module))
    {
    }

    public AuditEventArgs(AuditInfo info)
    {
        AuditInfo = info;
    }

    public AuditInfo AuditInfo { get; set; }
}
