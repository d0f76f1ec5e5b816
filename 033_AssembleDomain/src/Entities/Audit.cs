/*
 * Entity recording one audited action: its type, optional target and user ids, time, result,
 * target data, IP address and client details.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Assemble.Common.Extensions;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

public class Audit : EntityObject
{
    /// <summary>
    /// Composite format string with a single placeholder, filled through string.Format.
    /// </summary>
    public const string SourceFormat = "Source:{0}";

    public virtual AuditType Type { get; set; }

    public virtual long? TargetId { get; set; }

    public virtual int? UserId { get; set; }

    public virtual DateTime Recorded { get; set; }

    public virtual AuditResult Result { get; set; }

    public virtual string TargetData { get; set; }

    public virtual string IpAddress { get; set; }

    public virtual string Client { get; set; }

    public virtual string ClientVersion { get; set; }
}
