/*
 * Base class for unit creators that work on PropertyValueUnitPair values. A value qualifies when
 * its UnitType.Type, turned into a string, equals the subclass's GetUnitType. Subclasses supply
 * only that key and CreateWorker, which runs only after the check passes.
 */
using System;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public abstract class AutoCadPropertyValueUnitTypeFactory : IPropertyValueUnitCreator
{
  public bool CanCreateFromPropertyValue( object obj )
  {
    // The && short-circuits, so UnitType is read dynamically only on PropertyValueUnitPair
    // objects.
    return WrapperUtilities.IsObjectOrPropertyOfType( "PropertyValueUnitPair", obj, (PropertyDescriptor) null ) && GetUnitType() == ((object) ((dynamic) obj).UnitType.Type).ToString();
  }

  public string CreateFromPropertyValue( object obj )
  {
    if ( !CanCreateFromPropertyValue( obj ) )
    {
      throw new ArgumentException( "Cannot create unit" );
    }

    return CreateWorker( obj );
  }

  public string TryCreateFromPropertyValue( object obj )
  {
    return !CanCreateFromPropertyValue( obj ) ? null : CreateFromPropertyValue( obj );
  }

  protected abstract string GetUnitType();
  protected abstract string CreateWorker( object obj );
}
