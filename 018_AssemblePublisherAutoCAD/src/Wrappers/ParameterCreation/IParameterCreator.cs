/*
 * Turns an object, or one property of it given by a descriptor, into parameters, using the unit
 * creator for their units.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;

public interface IParameterCreator
{
  bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null);

  IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator,
    PropertyDescriptor propertyDescriptor = null, string? propertyName = null);
}
