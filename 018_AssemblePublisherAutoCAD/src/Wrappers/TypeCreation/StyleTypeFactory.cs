/*
 * Creates a StyledAutoCadType for any object with a readable StyleId, using the style's handle as
 * the type id. Create reads the style through the database's top transaction, so the caller must
 * already have a transaction open. It also turns the style's ProfileId into a sub-object labelled
 * "Profile" and passes the non-null results to the type together with the shared BuildingWorks
 * instance.
 */
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;
using System;
using System.Linq;

namespace Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;

public class StyleTypeFactory : ITypeCreator
{
  private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  private readonly BuildingWorks _buildingWorks;

  public StyleTypeFactory( BuildingWorks buildingWorks )
  {
    _buildingWorks = buildingWorks;
  }

  public bool CanCreate( DBObject dbObject, ICategory category )
  {
    return WrapperUtilities.IsReadable( GetStyleId( dbObject ) );
  }

  public IObject Create( DBObject dbObject, ICategory category, long sourceDocumentId )
  {
    if ( !CanCreate( dbObject, category ) )
    {
      throw new ArgumentException( "This object does not have a Style and cannot be created with this factory." );
    }

    Transaction transaction = GetCurrentTransactionOrThrow( dbObject.Database );

    DBObject acadStyle = transaction.GetObject( GetStyleId( dbObject ), OpenMode.ForRead );

    // Each array entry is a property name ending in "Id"; removing "Id" gives the sub-object's
    // label, so ProfileId becomes Profile. GetSubObject results that are null are dropped, so the
    // array may be empty.
    SubDBObject[] sub = new string[] { "ProfileId" }.Select( name => WrapperUtilities.GetSubObject( acadStyle, name, name.Replace("Id", string.Empty), _buildingWorks, id => transaction.GetObject( id, OpenMode.ForRead ) ) ).Where( sub => sub != null ).ToArray();

    StyledAutoCadType type = new( acadStyle, GetTypeId( dbObject, category ), sourceDocumentId, _buildingWorks, sub );
    return type;
  }

  public long GetTypeId( DBObject dbObject, ICategory category )
  {
    Logger.Info( $"StyleTypeFactory.GetTypeId: o={dbObject} c={category} cn={category.Name}" );
    if ( !CanCreate( dbObject, category ) )
    {
      throw new ArgumentException( "This object does not have a Style and cannot be created with this factory." );
    }

    // Objects that share a style share this id, because it comes from the style's handle and not
    // from the object's.
    return GetStyleId( dbObject ).Handle.Value;
  }

  private static ObjectId GetStyleId( DBObject dbObject )
  {
    try
    {
      // Dynamic lookup throws for types that have no StyleId property; ObjectId.Null is returned
      // then, and CanCreate passes it to IsReadable.
      dynamic tempObj = dbObject;
      return tempObj.StyleId;
    }
    catch ( Exception )
    {
      return ObjectId.Null;
    }
  }

  private static Transaction GetCurrentTransactionOrThrow( Database database )
  {
    Transaction transaction = database.TransactionManager.TopTransaction;
    if ( transaction == null )
    {
      throw new Exception( "Style Types generator requires an open transaction" );
    }

    return transaction;
  }
}
