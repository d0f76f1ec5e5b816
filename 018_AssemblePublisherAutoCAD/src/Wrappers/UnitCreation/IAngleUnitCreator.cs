/*
 * Angle unit choices and two contracts for deriving a unit string, either from a property's
 * attribute or from a property value. Each contract pairs a check with a Create method and a Try
 * variant.
 */
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public enum AngleUnits
{
  DecimalDegrees,
  DegreesMinutesSeconds,
  Gradians,
  Radians,
  SurveyorsUnits
}

public interface IAttributeUnitCreator
{
  bool CanCreateFromAttribute(PropertyDescriptor propertyDescriptor, object obj);
  string CreateFromAttribute(PropertyDescriptor propertyDescriptor, object obj);
  string TryCreateFromAttribute(PropertyDescriptor propertyDescriptor, object obj);
}

public interface IPropertyValueUnitCreator
{
  bool CanCreateFromPropertyValue(object obj);
  string CreateFromPropertyValue(object obj);
  string TryCreateFromPropertyValue(object obj);
}
