/*
 * Data-contract file attachment keyed by a Guid, holding the bytes, content type, file name, an
 * optional usage and original id, and an untyped tag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

[DataContract]
public class Attachment : IEntity<Guid>
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, or 4 MiB.
    /// </summary>
    public const int MaxFileSize = 4 * 1024 * 1024;

    [Key]
    [DataMember]
    public virtual Guid Id { get; set; }

    [DataMember]
    public virtual AttachmentUsage? Usage { get; set; }

    [DataMember]
    public virtual Guid? OriginalId { get; set; }

    [DataMember]
    public virtual object Tag { get; set; }

    [DataMember]
    public virtual byte[] Data { get; set; }

    [DataMember]
    public virtual string ContentType { get; set; }

    [DataMember]
    public virtual string FileName { get; set; }
}
