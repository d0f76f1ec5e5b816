/*
 * Matches values whose type or property is named PropertyValueUnitPair, yet both creation methods
 * return null, so a match yields no unit label.
 */
using Assemble.Dto.Contracts.Interfaces;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class AlwaysUnit : IPropertyValueUnitCreator
{
  private const string PATH = @"c:\units.txt";
  
  public bool CanCreateFromPropertyValue( object obj )
  {
    return WrapperUtilities.IsObjectOrPropertyOfType( "PropertyValueUnitPair", obj, (PropertyDescriptor) null );
  }

  public string CreateFromPropertyValue( object obj )
  {
    return null;
  }

  public string TryCreateFromPropertyValue( object obj )
  {
    return null;
  }
}
