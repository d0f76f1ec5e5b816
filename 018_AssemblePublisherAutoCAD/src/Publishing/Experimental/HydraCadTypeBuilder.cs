using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Publishing.Experimental;

/// <summary>
/// Claims only objects whose ObjectName is hydrapipe, hydrafitting or hydrahead, compared without
/// regard to case. It maps each of them to a fixed type name.
/// </summary>
public class HydraCadTypeBuilder : ITypeCreator
{
  private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

  /// <summary>
  /// Determines if this type creator can handle the given DBObject based on its class name.
  /// </summary>
  /// <param name="dbObject">The AutoCAD database object</param>
  /// <param name="category">The category the object belongs to</param>
  /// <returns>True if the object is a HydraCad object, false otherwise</returns>
  public bool CanCreate(DBObject dbObject, ICategory category)
  {
    // Any failure reading ObjectName through dynamic is treated as "not a HydraCad object" rather
    // than thrown.
    try
    {
      // Get the underlying AutoCAD object using dynamic to convert to type-specific members
      dynamic acadObj = dbObject.AcadObject;
      
      // We need to access ObjectName property dynamically since HydraCad DLL version isn't referenced
      string objectName = acadObj.ObjectName as string;
      
      // Keep this debug log as it's useful for HydraCad objects
      Logger.Debug($"Obj: T={dbObject.GetType().Name} ON={objectName}");
      
      // HydraCad objects have ObjectName properties that match the HydraCad class names
      if (objectName?.ToLower() == "hydrapipe" || 
          objectName?.ToLower() == "hydrafitting" || 
          objectName?.ToLower() == "hydrahead")
      {
        return true;
      }
    }
    catch
    {
      // If we can't access the ObjectName property, this isn't a HydraCad object
    }
    
    return false;
  }

  /// <inheritdoc />
  public IObject Create(DBObject dbObject, ICategory category, long sourceDocumentId)
  {
    // This overload always returns null. Type creation goes through the overload that takes
    // BuildingWorks.
    return null;
  }

  /// <inheritdoc />
  public GenericAcadType Create(DBObject dbObject, BuildingWorks buildingWorks, ICategory category, long sourceDocumentId)
  {
    // The type id is derived from the same friendly name, so every hydrapipe in a category shares
    // one type.
    string typeName = GetName(dbObject, category);
    return new GenericAcadType(sourceDocumentId, typeName, GetTypeId(typeName, category));
  }

  /// <inheritdoc />
  public long GetTypeId(DBObject dbObject, ICategory category)
  {
    return GetTypeId(GetName(dbObject, category), category);
  }

  /// <summary>
  /// The id string holds both the category name and the type name. The same pair therefore always
  /// hashes to the same id, and the same type name under different categories gives distinct ids.
  /// </summary>
  private static long GetTypeId(string name, ICategory category)
  {
    return WrapperUtilities.GetArtificialInt64IdFromName($"HydraCadTypeBuilder: CategoryName: {category.Name}, TypeName: {name}");
  }

  /// <summary>
  /// Gets a friendly type name from a HydraCad object.
  /// </summary>
  /// <param name="dbObject">The AutoCAD database object</param>
  /// <param name="category">The category</param>
  /// <returns>A human-readable type name</returns>
  private static string GetName(DBObject dbObject, ICategory category)
  {
    try
    {
      // Get the underlying AutoCAD object using dynamic to convert to type-specific members
      dynamic acadObj = dbObject.AcadObject;
      
      // Get the object name which contains the specific HydraCad type
      string objectName = acadObj.ObjectName as string;
      
      // Return a friendly name based on the specific HydraCad type
      switch (objectName?.ToLower())
      {
        case "hydrapipe":
          return "Pipe";
        case "hydrafitting":
          return "Pipe Fitting";
        case "hydrahead":
          return "Head";
        // Unknown names and lookup failures fall back to the .NET class name of the DBObject, so a
        // type name is never null here.
        default:
          // Fall through to default case
          break;
      }
    }
    catch
    {
      // Fall back to standard type name if we can't get the ObjectName
    }
    
    // Default fallback - use the standard type name
    return dbObject.GetType().Name;
  }
}
