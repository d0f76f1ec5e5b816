using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

/// <summary>
/// A drawing sheet of a model version (table dbo.Sheet).
/// </summary>
public class Sheet : EntityObject
{
    public virtual string Name { get; set; }
    public virtual Guid ResourceId { get; set; }
    public virtual int ModelVersionId { get; set; }
    public virtual string DwfxIdentifier { get; set; }
}
