/*
 * Entity for a stored binary resource located by container, type and path, with a byte count. Its
 * XML metadata is held as an XmlDocument and stored through a string column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Xml;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

public class BinaryResource : IEntity<Guid>
{
    [Key]
    public virtual Guid Id { get; set; }

    public virtual string Container { get; set; }

    public virtual string Type { get; set; }

    public virtual string Path { get; set; }

    public virtual long ByteCount { get; set; }

    [NotMapped]
    public virtual XmlDocument Metadata { get; set; }

    [Column("Metadata")]
    public virtual string MetadataString
    {
        get => Metadata?.OuterXml;
        // Null clears the metadata. Other text is parsed first, so malformed XML throws
        // XmlException and leaves the previous Metadata in place.
        set
        {
            if (value == null)
            {
                Metadata = null;
                return;
            }

            var metadata = new XmlDocument();
            metadata.LoadXml(value);
            Metadata = metadata;
        }
    }
}
