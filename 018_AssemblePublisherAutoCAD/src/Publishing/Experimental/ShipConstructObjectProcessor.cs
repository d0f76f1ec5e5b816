using Assemble.Publisher.AutoCAD.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;

namespace Assemble.Publisher.AutoCAD.Publishing.Experimental
{
  /// <summary>
  /// Assigns each object a category derived from its ObjectName and stores it there with geometry.
  /// Objects whose name cannot be read are passed through to the caller unchanged.
  /// </summary>
  public class ShipConstructObjectProcessor : IAcadObjectProcessor
  {
    /// <summary>
    /// This is an iterator, so nothing runs until the result is enumerated. Objects that get a
    /// category are consumed and are not yielded.
    /// </summary>
    public IEnumerable<DBObject> ProcessAcadObjects(AcadDocument owningDocument,
      IEnumerable<DBObject> dbObjects)
    {
      ShipConstructTypeBuilder typeBuilder = new ShipConstructTypeBuilder();

      foreach (DBObject dbObject in dbObjects)
      {
        // Get the category name
        string categoryName = GetCategoryName(dbObject);
        
        // If no name, yield return the object
        if (categoryName == null)
        {
          yield return dbObject;
          continue;
        }

        // Get or create the category
        AcadCategory category = owningDocument.CategoryCatalog.GetOrCreateCategory(
          categoryName);

        // A new parameter list is built for each object, so these parameters are not shared
        // between stored objects.
        List<IHasParameters> specializedParameters = new List<IHasParameters>()
        {
          new AcadDocumentParameters(owningDocument)
        };

        // Create and add the object
        category
          .CreateAndStoreObject(dbObject, typeBuilder, owningDocument.SourceDocumentId, specializedParameters)
          .AcadGeometry = owningDocument.TryExtractGeometry(dbObject, xOffset, yOffset);
      }
    }

    public double xOffset { get; set; }
    public double yOffset { get; set; }

    /// <summary>
    /// Gets a category name for a ShipConstruct object.
    /// </summary>
    /// <param name="dbObject">The AutoCAD database object.</param>
    /// <returns>The category name with SCon prefix removed.</returns>
    private static string GetCategoryName(DBObject dbObject)
    {
      try
      {
        dynamic acadObj = dbObject.AcadObject;
        string objectName = acadObj.ObjectName as string;

        // Remove trailing '2' if it exists
        objectName = objectName.TrimEnd('2');

        string lowercaseName = objectName.ToLower();

        // Check for special cases first
        if (lowercaseName.StartsWith("sconpipe"))
        {
          return "Pipe";
        }

        if (lowercaseName.Contains("equip"))
        {
          return "Equipment";
        }

        // Remove the SCon prefix if present
        if (lowercaseName.StartsWith("scon"))
        {
          // Substring works on the original-case name, so the rest of the name keeps its casing.
          // For example, "SConHull" gives "Hull".
          return objectName.Substring(4); // Remove "SCon" prefix
        }

        // Remove just the SC prefix if present
        if (lowercaseName.StartsWith("sc"))
        {
          return objectName.Substring(2); // Remove "SC" prefix
        }

        // Fall through to default case
        return objectName;
      }
      catch (Exception ex)
      {

      }

      // Reached only when ObjectName is missing or not a string. A null return makes the caller
      // pass the object through.
      return null;
    }

    /// <summary>
    /// Type builder for ShipConstruct objects.
    /// </summary>
    private class ShipConstructTypeBuilder : ITypeCreator
    {
      public bool CanCreate(DBObject dbObject, ICategory category)
      {
        try
        {
          dynamic acadObj = dbObject.AcadObject;
          // A null ObjectName throws here and is reported as false.
          string objectName = (acadObj.ObjectName as string).ToLower();

          // ShipConstruct objects start with SCon prefix
          return objectName.StartsWith("scon") || objectName.StartsWith("scequip");
        }
        catch (Exception ex)
        {
          return false;
        }
      }

      public IObject Create(DBObject dbObject, ICategory category, long sourceDocumentId)
      {
        string typeName = GetName(dbObject, category);
        return new GenericAcadType(sourceDocumentId, typeName, GetTypeId(typeName, category));
      }

      public long GetTypeId(DBObject dbObject, ICategory category)
      {
        // This id is the same name-based id that Create sets on the type it builds.
        return GetTypeId(GetName(dbObject, category), category);
      }

      /// <summary>
      /// Gets a friendly type name from a ShipConstruct object.
      /// </summary>
      /// <param name="dbObject">The AutoCAD database object</param>
      /// <returns>A human-readable type name</returns>
      private static string GetName(DBObject dbObject, ICategory category)
      {
        try
        {
          dynamic acadObj = dbObject.AcadObject;
          string objectName = acadObj.ObjectName as string;

          // Remove trailing '2' if it exists
          objectName = objectName.TrimEnd('2');

          // Clean up name based on prefix
          if (objectName.StartsWith("SCon"))
          {
            objectName = objectName.Substring(4); // Remove "SCon" prefix
          }
          if (objectName.StartsWith("SC"))
          {
            objectName = objectName.Substring(2); // Remove "SC" prefix
          }

          string lowercaseName = objectName.ToLower();
          // Checked before the "pipe" prefix rule, so "PipeBent" becomes "Pipe" rather than
          // "Bent".
          if(lowercaseName.Contains("pipebent"))
          {
            return "Pipe";

          }

          // For example, "PipeElbowJoint" becomes "ElbowJoint" and then its words are split.
          if (lowercaseName.StartsWith("pipe"))
          {
            objectName = objectName.Substring(4); // Remove "Pipe" prefix
            return WrapperUtilities.SplitCamelCase(objectName);
          }
          
          if (lowercaseName.Contains("equipment"))
          {
            return "Equipment";
          }

          if (lowercaseName.StartsWith("scon"))
          {
            return WrapperUtilities.SplitCamelCase(objectName.Substring(4)); // Remove "SCon" prefix
          }

          if (lowercaseName.StartsWith("sc"))
          {
            return WrapperUtilities.SplitCamelCase(objectName.Substring(2)); // Remove "SC" prefix
          }

          // Default: split camel case
          return WrapperUtilities.SplitCamelCase(objectName);
        }
        catch (Exception ex)
        {

        }

        // Null is returned when ObjectName cannot be read. The type is then built with a null
        // name.
        return null;
      }
      
      private static long GetTypeId(string name, ICategory category)
      {
        return WrapperUtilities.GetArtificialInt64IdFromName($"ShipConstructTypeBuilder: CategoryName: {category.Name}, TypeName: {name}");
      }
    }
  }
}
