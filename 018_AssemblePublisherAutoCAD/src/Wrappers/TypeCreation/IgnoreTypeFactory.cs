/*
 * Claims objects whose DXF class name is TEXT, POINT or INSERT so that no type is produced for
 * them: Create returns null and GetTypeId returns 0.
 */
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;

public class IgnoreTypeFactory : ITypeCreator
{
  public bool CanCreate( DBObject dbObject, ICategory category )
  {
    if ( dbObject == null ) return false;
    // Block references are declined before the list check, which leaves them to other factories.
    if ( dbObject is BlockReference ) return false;
    if ( _badTypes.Contains( dbObject.GetRXClass().DxfName ) ) return true;
    return false;
  }

  public IObject Create( DBObject dbObject, ICategory category, long sourceDocumentId )
  {
    return null;
  }

  public long GetTypeId( DBObject dbObject, ICategory category )
  {
    return 0;
  }

  private readonly List<string> _badTypes = new List<string>() { "TEXT", "POINT", "INSERT" };
}
