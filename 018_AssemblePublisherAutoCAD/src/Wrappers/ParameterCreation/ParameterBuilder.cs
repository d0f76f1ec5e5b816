/*
 * Chooses among parameter creators by list order. The default list holds the string, double, int,
 * bool and enum factories. CanCreate is true if any creator accepts the value, and Create
 * delegates to the first one that does.
 */
using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;

/// <summary>
/// Hands each value to the first creator that accepts it, so the order of the creators decides which one wins.
/// </summary>
public class ParameterBuilder : IParameterCreator
{
  private readonly List<IParameterCreator> _creators;

  public ParameterBuilder()
    : this(new IParameterCreator[]
    {
      new StringParameterFactory(), new DoubleParameterFactory(), new IntParameterFactory(), new BoolParameterFactory(), new EnumParameterFactory()
    })
  {
  }

  public ParameterBuilder(IEnumerable<IParameterCreator> creators)
  {
    // Copied to a list, so later changes to the passed sequence do not alter the order used here.
    _creators = creators.ToList();
  }

  public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return _creators.Any(creator => creator.CanCreate(obj, propertyDescriptor));
  }

  public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string? propertyName = null)
  {
    var creator = _creators.FirstOrDefault(c => c.CanCreate(obj, propertyDescriptor));
    if (creator == null)
    {
      // Create throws when no creator accepts the value, so callers check CanCreate first, as
      // CollectionParameterFactory does.
      throw new ArgumentException("No parameter creator for " + WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName));
    }

    return creator.Create(obj, unitCreator, propertyDescriptor, propertyName);
  }
}
