/*
 * Accepts objects whose COM object reports ObjectName "MapsContainer" and turns them into
 * GenericAcadType instances named by the COM ItemNumber. The id is derived from both the category
 * name and the item number, so one item number under two categories gets two ids.
 */
using Assemble.Dto.Contracts.Interfaces;
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;

public class CadMepPlusTypeFactory : ITypeCreator
{
  public bool CanCreate( DBObject dbObject, ICategory category )
  {
    if ( dbObject == null ) return false;

    try
    {
      // Dynamic access throws when AcadObject or ObjectName cannot be read, and any such failure
      // makes the factory decline the object.
      dynamic objectPartsList = dbObject.AcadObject;
      return objectPartsList.ObjectName == "MapsContainer";
    }
    catch ( Exception ) { return false; }
  }

  public IObject Create( DBObject dbObject, ICategory category, long sourceDocumentId )
  {
    var name = GetName( dbObject );
    var type = new GenericAcadType( sourceDocumentId, name, GetTypeId( name, category.Name ) );
    return type;
  }

  public long GetTypeId( DBObject dbObject, ICategory category )
  {
    return GetTypeId( GetName( dbObject ), category.Name );
  }

  private static long GetTypeId( string name, string categoryName )
  {
    return WrapperUtilities.GetArtificialInt64IdFromName( "CadMepPlusTypeFactory: CategoryName: " + categoryName + ", TypeName: " + name );
  }

  private static string GetName( object dbObject )
  {
    try
    {
      dynamic objectPart = ((DBObject) dbObject).AcadObject;
      // When ItemNumber cannot be read this returns null, and that null becomes both the type name
      // and part of the id string.
      return objectPart.ItemNumber;
    }
    catch ( Exception ) { return null; }
  }
}
