/*
 * Entity for one metadata entry of an assemble property type, linked by PropertyTypeId, with a
 * display order and value definitions text.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

public class AssemblePropertyTypeMetadata : EntityObject
{
    public virtual int PropertyTypeId { get; set; }

    public virtual string Name { get; set; }

    public virtual string DisplayName { get; set; }

    public virtual int DisplayOrder { get; set; }

    public virtual string Type { get; set; }

    public virtual string ValueDefinitions { get; set; }
}
