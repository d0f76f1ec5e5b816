/*
 * Entity for an audit event with user, client, timing, grouping, source, result, target, module
 * and project details. EventResult pairs an audit result with its text.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Assemble.Common.Articles;
using Assemble.Common.Dto.Auditing;
using Assemble.Domain.Core;
using Assemble.Domain.Exceptions;
using Assemble.Public.Data;

namespace Assemble.Domain.Entities;

public class AuditEvent : EntityObject
{
    private EventType _eventType;
    private string _eventName;

    public virtual DateTime Recorded { get; set; }
    public virtual AuditUserDto User { get; set; }

    public virtual ClientInfo ClientInfo { get; set; }

    /// <summary>
    /// The setter also caches the enum member name, so EventName follows only values assigned here.
    /// EventName stays null until the first assignment, and an undefined numeric value also yields
    /// null.
    /// </summary>
    public virtual EventType EventType
    {
        get => _eventType;
        set
        {
            _eventType = value;
            _eventName = Enum.GetName(typeof(EventType), value);
        }
    }

    public virtual string EventName => _eventName;

    public virtual DateTime EventTime { get; set; }
    public virtual string EventGroup { get; set; }
    public virtual string EventSource { get; set; }
    public virtual EventResult Result { get; set; }
    public virtual string Target { get; set; }

    public virtual string Module { get; set; }

    public virtual int? ProjectId { get; set; }

    public virtual string ProjectName { get; set; }
}

public sealed class EventResult
{
    public EventResult() { }

    /// <summary>
    /// ResultText comes from the enum's ToString, so an undefined numeric value becomes its digits.
    /// The parameterless constructor leaves ResultText null.
    /// </summary>
    public EventResult(AuditResult result)
    {
        Result = result;
        ResultText = result.ToString();
    }

    public AuditResult Result { get; set; }
    public string ResultText { get; set; }
}
