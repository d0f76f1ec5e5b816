/*
 * Expands an object's extension dictionary into parameters. This happens only when the property is
 * an ExtensionDictionary of type ObjectId and the id is readable. It opens the dictionary and each
 * entry for read and asks WrapperUtilities.GetParameters for each entry's parameters, named by the
 * entry key.
 */
using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;

/// <summary>
/// Publishes the objects of an extension dictionary through ParameterBuilder, each under its dictionary key. Needs an
/// open top transaction on the object's database.
/// </summary>
public class ExtensionDictionaryParameterFactory : IParameterCreator
{
  public IParameterCreator ParameterBuilder { get; set; }

  public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return propertyDescriptor != null && propertyDescriptor.Name == "ExtensionDictionary" && propertyDescriptor.PropertyType == typeof(ObjectId);
  }

  public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string? propertyName = null)
  {
    if (propertyDescriptor.GetValueOrNull(obj) is not ObjectId id || !id.IsReadable())
    {
      yield break;
    }

    // Objects are opened through the existing top transaction rather than a new one. Because the
    // method is an iterator, that transaction must stay open until enumeration finishes.
    var transaction = id.Database.TransactionManager.TopTransaction;
    if (transaction.GetObject(id, OpenMode.ForRead) is not DBDictionary dictionary)
    {
      yield break;
    }

    foreach (DBDictionaryEntry entry in dictionary)
    {
      var entryObject = transaction.GetObject(entry.Value, OpenMode.ForRead);
      foreach (var parameter in WrapperUtilities.GetParameters(entryObject, ParameterBuilder, unitCreator, entry.Key))
      {
        yield return parameter;
      }
    }
  }
}
