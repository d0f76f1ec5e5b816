/*
 * Turns collection values into parameters. CollectionParameterFactory accepts any enumerable type
 * except string. It walks the items and passes each one that ParameterBuilder accepts to that
 * builder, named from the property name, the delimiter and the item index. A RecursionAvoider can
 * stop the walk before it starts. ClassificationCollectionParameterFactory instead joins all items
 * into one text value for a StringParameterFactory.
 */
using System.Collections;
using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;

/// <summary>
/// Hands each item of a collection to ParameterBuilder under the name "Property.index", up to the recursion limit.
/// </summary>
public class CollectionParameterFactory : IParameterCreator
{
  public IParameterCreator ParameterBuilder { get; set; }

  public virtual bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    var type = WrapperUtilities.GetObjectType(obj, propertyDescriptor);
    // String is excluded because it is itself IEnumerable of char and would otherwise be split
    // into characters.
    return type != null && type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);
  }

  public virtual IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string? propertyName = null)
  {
    if (propertyDescriptor.GetValueOrNull(obj) is not IEnumerable items)
    {
      yield break;
    }

    // The using declaration disposes the avoider when iteration ends or when the caller stops
    // enumerating early.
    using var recursionAvoider = new RecursionAvoider(propertyDescriptor, items);
    if (!recursionAvoider.CanRecurse)
    {
      yield break;
    }

    var index = 0;
    foreach (var item in items)
    {
      // The index grows for every item, including null or unaccepted ones, so names keep each
      // item's position: if item 1 is skipped, the parameters carry indexes 0 and 2.
      var name = WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName) + WrapperUtilities.PROPERTY_GRAPH_DELIMETER + index++;
      if (item != null && ParameterBuilder.CanCreate(item))
      {
        foreach (var parameter in ParameterBuilder.Create(item, unitCreator, null, name))
        {
          yield return parameter;
        }
      }
    }
  }
}

/// <summary>
/// AEC classifications: the items of the classification collection, each as text.
/// </summary>
public class ClassificationCollectionParameterFactory : CollectionParameterFactory
{
  public ClassificationCollectionParameterFactory()
  {
    ParameterBuilder = new StringParameterFactory();
  }

  public override bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return WrapperUtilities.IsObjectOrPropertyOfType("ClassificationCollection", obj, propertyDescriptor);
  }

  public override IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string? propertyName = null)
  {
    if (propertyDescriptor.GetValueOrNull(obj) is not IEnumerable items)
    {
      return Enumerable.Empty<IParameter>();
    }

    // Null items become null strings, which string.Join writes as empty text, so items A, null and
    // B give "A, , B".
    var texts = items.Cast<object>().Select(item => item?.ToString()).ToList();
    return ParameterBuilder.Create(string.Join(", ", texts), unitCreator, null, WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName));
  }
}
