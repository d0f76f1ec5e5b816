/*
 * Expands a value identified as a Body into two double parameters, Area and Volume, with ".Area"
 * and ".Volume" appended to the name from GetPropertyName. The values are read through dynamic
 * dispatch, while each unit type comes from the matching property descriptor found through
 * TypeDescriptor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation
{
    public class BodyParameterFactory: IParameterCreator
    {

        public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
        {
            return obj.IsObjectOrPropertyOfType("Body", propertyDescriptor);
        }

        /// <summary>
        /// Unlike the other factories, Create does not call CanCreate itself, and a null value
        /// yields no parameters.
        /// </summary>
        public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string propertyName = null)
        {
            object objValue = propertyDescriptor.GetValueOrNull(obj);
            if ((dynamic)objValue != null)
            {
                var properties = TypeDescriptor.GetProperties(objValue).Cast<PropertyDescriptor>().ToList();
                // Single throws InvalidOperationException when the value has no Area property or
                // more than one, which ends the enumeration before anything is yielded.
                var dbProperty = properties.Single(p => p.Name == "Area");

                yield return new EditableParameter()
                {
                    Name = propertyDescriptor.GetPropertyName(propertyName) + ".Area",
                    Type = ParameterType.Double,
                    UnitType = unitCreator.TryCreateFromAttribute(dbProperty, objValue),
                    Value = ((dynamic)objValue).Area
                };
                // A missing Volume property throws here, after the Area parameter has already
                // reached the caller.
                dbProperty = properties.Single(p => p.Name == "Volume");
                yield return new EditableParameter()
                {
                    Name = propertyDescriptor.GetPropertyName(propertyName) + ".Volume",
                    Type = ParameterType.Double,
                    UnitType = unitCreator.TryCreateFromAttribute(dbProperty, objValue),
                    Value = ((dynamic)objValue).Volume
                };
            }
        }
    }
}
