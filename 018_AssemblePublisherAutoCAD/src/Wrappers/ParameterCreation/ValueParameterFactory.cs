/*
 * Factories that turn a single property value into one EditableParameter. ValueParameterFactory
 * matches the value's type against a fixed list. It builds the parameter from the property name, a
 * set parameter type, the value passed through GetValue and the unit read from the property's
 * attribute. Subclasses change the accepted types or the conversion: enums and the named property
 * become text, and ObjectIds become longs.
 */
using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;

/// <summary>
/// One parameter for a value of the given types, named after the property and with the unit of its attribute.
/// </summary>
public abstract class ValueParameterFactory : IParameterCreator
{
  private readonly ParameterType _parameterType;
  private readonly Type[] _types;

  protected ValueParameterFactory(ParameterType parameterType, params Type[] types)
  {
    _parameterType = parameterType;
    _types = types;
  }

  public virtual bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return _types.Contains(WrapperUtilities.GetObjectType(obj, propertyDescriptor));
  }

  protected virtual object GetValue(object value) => value;

  public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string? propertyName = null)
  {
    // Create is an iterator, so this check and its exception run only when the result is first
    // enumerated, not when Create is called.
    if (!CanCreate(obj, propertyDescriptor))
    {
      throw new ArgumentException(GetType().Name + " cannot create a parameter for " + WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName));
    }

    // A null value stays null and skips GetValue, so overrides that call ToString or cast never
    // receive null.
    var value = propertyDescriptor.GetValueOrNull(obj);
    yield return new EditableParameter
    {
      Name = WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName),
      Type = _parameterType,
      Value = value == null ? null : GetValue(value),
      UnitType = unitCreator.TryCreateFromAttribute(propertyDescriptor, obj)
    };
  }
}

/// <summary>
/// A float value is accepted and passed on as is, because GetValue is not overridden here.
/// </summary>
public class DoubleParameterFactory() : ValueParameterFactory(ParameterType.Double, typeof(double), typeof(float));

public class IntParameterFactory() : ValueParameterFactory(ParameterType.Integer, typeof(int), typeof(short), typeof(long), typeof(byte));

/// <summary>
/// Enum values are published as their names.
/// </summary>
public class EnumParameterFactory() : ValueParameterFactory(ParameterType.String)
{
  /// <summary>
  /// Matches any enum type, in place of the empty type list passed to the base constructor.
  /// </summary>
  public override bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return WrapperUtilities.GetObjectType(obj, propertyDescriptor)?.IsEnum == true;
  }

  protected override object GetValue(object value) => value.ToString();
}

/// <summary>
/// Ids of other database objects are published as element ids.
/// </summary>
public class ObjectIdParameterFactory() : ValueParameterFactory(ParameterType.ElementId, typeof(Autodesk.AutoCAD.DatabaseServices.ObjectId))
{
  protected override object GetValue(object value) => ((Autodesk.AutoCAD.DatabaseServices.ObjectId)value).ToLong();
}

/// <summary>
/// Publishes the named property, whatever its type, as text.
/// </summary>
public class ObjectParameterFactory(string propertyName) : ValueParameterFactory(ParameterType.String)
{
  public override bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    // Matches by property name only, so a value of any type is accepted and turned into text.
    return propertyDescriptor != null && propertyDescriptor.Name == propertyName;
  }

  protected override object GetValue(object value) => value.ToString();
}
