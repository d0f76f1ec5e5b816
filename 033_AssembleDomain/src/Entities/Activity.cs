/*
 * Activity log entry for a project, recording when and by whom it was created and its message,
 * with each property marked for data-contract serialization.
 */
using System;
using System.Runtime.Serialization;
using Assemble.Domain.Core;


namespace Assemble.Domain.Entities;

[DataContract]
public class Activity : EntityObject
{
    [DataMember]
    public virtual DateTime CreatedDate { get; set; }

    [DataMember]
    public virtual string CreatedBy { get; set; }

    [DataMember]
    public virtual Project Project { get; set; }

    [DataMember]
    public virtual string Message { get; set; }
}
