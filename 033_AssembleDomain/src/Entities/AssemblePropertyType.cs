/*
 * Entity for a kind of assemble property: its names, data type, SQL data type and list of metadata
 * entries.
 */
using System.Collections.Generic;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

public class AssemblePropertyType : EntityObject
{
    public virtual string Name { get; set; }

    public virtual string DisplayName { get; set; }

    public virtual string DataType { get; set; }

    public virtual string SqlDataType { get; set; }

    public virtual List<AssemblePropertyTypeMetadata> Metadata { get; set; }
}
