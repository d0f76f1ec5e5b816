/*
 * Builds a GenericAcadType for a block reference. The type is named after the last '|'-separated
 * part of the block name, and its 64-bit id is derived from that name. Create and GetTypeId share
 * GetName and the private GetTypeId, so the id stored on a created type equals what GetTypeId
 * returns for the same reference.
 */
using Assemble.Dto.Contracts.Interfaces;
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;

public class BlockReferenceTypeFactory : ITypeCreator
{
  public bool CanCreate( DBObject dbObject, ICategory category )
  {
    return dbObject is BlockReference;
  }

  public IObject Create( DBObject dbObject, ICategory category, long sourceDocumentId )
  {
    if ( !CanCreate( dbObject, category ) )
    {
      throw new ArgumentException( "Cannot create a block reference type with an object of type " + dbObject.GetType().Name );
    }

    string name = GetName( dbObject );

    var type = new GenericAcadType( sourceDocumentId, name, GetTypeId( name ) );
    return type;
  }

  public long GetTypeId( DBObject dbObject, ICategory category )
  {
    if ( !CanCreate( dbObject, category ) )
    {
      throw new ArgumentException( "Cannot create a block reference type with an object of type " + dbObject.GetType().Name );
    }

    return GetTypeId( GetName( dbObject ) );
  }

  private static string GetName( object dbObject )
  {
    // Keeping only the final piece gives "A|Door" and "Door" the same name and id; a name with no
    // '|' is returned unchanged.
    return ((BlockReference) dbObject).Name.Split( '|' ).Last();
  }

  private static long GetTypeId( string name )
  {
    return WrapperUtilities.GetArtificialInt64IdFromName( "Type: BlockReferenceTypeFactory - " + name );
  }
}
