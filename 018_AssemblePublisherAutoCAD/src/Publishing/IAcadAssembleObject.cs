/*
 * Publishable object with parameters and geometry, linked to category and type.
 */
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Publisher.AutoCAD.Publishing;

public interface IAcadAssembleObject : IObject, IHasParameters, IHasGeometry
{
  ICategory Category { get; set; }
  IObject Type { get; set; }
}
