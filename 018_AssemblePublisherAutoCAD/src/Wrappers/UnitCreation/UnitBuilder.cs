/*
 * Chooses a unit label by asking two ordered lists of creators, one for attributes and one for
 * property values, and handing the input to the first creator that accepts it. Registration order
 * therefore sets priority when several creators match. The Create methods throw when nothing
 * matches, and they log and then rethrow any failure of the chosen creator. The Try methods return
 * an empty string when nothing matches.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class UnitBuilder : IUnitCreator
{
  private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

  private readonly List<IAttributeUnitCreator> _attributeFactories = new();
  private readonly List<IPropertyValueUnitCreator> _propertyValueFactories = new();

  public UnitBuilder( IEnumerable<IAttributeUnitCreator> attributeFactories, IEnumerable<IPropertyValueUnitCreator> propertyValueFactories )
  {
    // AddRange copies the elements into private lists, so later changes to the caller's
    // collections are not seen here.
    _attributeFactories.AddRange( attributeFactories );
    _propertyValueFactories.AddRange( propertyValueFactories );
  }

  private IAttributeUnitCreator GetAttributeFactory( PropertyDescriptor propertyDescriptor, object obj )
  {
    // Calls CanCreateFromAttribute in list order and stops at the first true; returns null when no
    // creator accepts.
    return _attributeFactories.FirstOrDefault( factory => factory.CanCreateFromAttribute( propertyDescriptor, obj ) );
  }

  private IPropertyValueUnitCreator GetPropertyValueFactory( object obj )
  {
    return _propertyValueFactories.FirstOrDefault( factory => factory.CanCreateFromPropertyValue( obj ) );
  }

  public bool CanCreateFromAttribute( PropertyDescriptor propertyDescriptor, object obj )
  {
    return GetAttributeFactory( propertyDescriptor, obj ) != null;
  }

  public string CreateFromAttribute( PropertyDescriptor propertyDescriptor, object obj )
  {
    // The lookup runs again here, so a caller that first calls CanCreateFromAttribute makes the
    // CanCreate tests run twice.
    IAttributeUnitCreator creator = GetAttributeFactory( propertyDescriptor, obj );
    if ( creator == null )
    {
      throw new ArgumentException( "Cannot find factory for property " + propertyDescriptor.Name );
    }

    try
    {
      return creator.CreateFromAttribute( propertyDescriptor, obj );
    }
    catch ( Exception err )
    {
      Logger.Error( "An error occured trying to derive a Unit for {0}.{1} using {2}.  The exception was \n{3}\n{4}", obj.GetType().Name, propertyDescriptor.Name, creator.GetType().Name, err.Message, err.StackTrace );
      // A bare throw hands the original exception and its stack trace back to the caller after
      // logging.
      throw;
    }
  }

  public string TryCreateFromAttribute( PropertyDescriptor propertyDescriptor, object obj )
  {
    IAttributeUnitCreator creator = GetAttributeFactory( propertyDescriptor, obj );
    // Unlike CreateFromAttribute, this lets exceptions from the chosen creator pass through
    // without logging them.
    return creator == null ? string.Empty : creator.CreateFromAttribute( propertyDescriptor, obj );
  }

  public bool CanCreateFromPropertyValue( object obj )
  {
    return GetPropertyValueFactory( obj ) != null;
  }

  public string CreateFromPropertyValue( object obj )
  {
    IPropertyValueUnitCreator creator = GetPropertyValueFactory( obj );
    if ( creator == null )
    {
      throw new ArgumentException( "Cannot find factory for PropertyValuePai" );
    }

    try
    {
      return creator.CreateFromPropertyValue( obj );
    }
    catch ( Exception err )
    {
      Logger.Error( "An error occured trying to derive a Unit for a PropertyValuePair. The exception was \n{0}\n{1}", err.Message, err.StackTrace );
      throw;
    }
  }

  public string TryCreateFromPropertyValue( object obj )
  {
    IPropertyValueUnitCreator creator = GetPropertyValueFactory( obj );
    // When no creator matches this returns string.Empty; otherwise it returns whatever the creator
    // returns, which may be null.
    return creator == null ? string.Empty : creator.CreateFromPropertyValue( obj );
  }
}
