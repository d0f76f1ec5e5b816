/*
 * Fallback type factory that accepts any non-null object and names its type after the object's
 * runtime class.
 */
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;

public class GenericTypeFactory : ITypeCreator
{
  public bool CanCreate( DBObject dbObject, ICategory category )
  {
    return dbObject != null;
  }

  public IObject Create( DBObject dbObject, ICategory category, long sourceDocumentId )
  {
    var name = GetName( dbObject );
    var type = new GenericAcadType( sourceDocumentId, name, GetTypeId( name ) );
    return type;
  }

  public long GetTypeId( DBObject dbObject, ICategory category )
  {
    return GetTypeId( GetName( dbObject ) );
  }

  private static long GetTypeId( string name )
  {
    return WrapperUtilities.GetArtificialInt64IdFromName( "Type: GenericTypeFactory - " + name );
  }

  private static string GetName( object dbObject )
  {
    RXClass entityClass = ((RXObject) dbObject).GetRXClass();
    // The DXF name is preferred, and the class name is used when the DXF name is blank or
    // whitespace, so classes without a DXF name still get a name; the chosen string is what
    // GetTypeId hashes.
    return string.IsNullOrWhiteSpace( entityClass.DxfName ) ? entityClass.Name : entityClass.DxfName;
  }
}
