/*
 * Wraps a boolean property, or a boolean object, as one Boolean parameter that carries the current
 * value and any unit type the unit creator derives from the property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;


namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation
{
    public class BoolParameterFactory: IParameterCreator
    {
        public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
        {
            return obj.IsObjectOrPropertyOfType(typeof(bool), propertyDescriptor);
        }

        /// <summary>
        /// The type check throws an ArgumentException naming the property. Because Create is an
        /// iterator, it fires only when the result is first enumerated, not at the call itself.
        /// </summary>
        public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string propertyName = null)
        {
            if (!CanCreate(obj,propertyDescriptor))
            {
                throw new ArgumentException("The BoolParameterFactory cannot create a parameter for the non-boolen property " +
                    propertyDescriptor.GetPropertyName(propertyName));
            }
            yield return new EditableParameter()
                         {
                             Name = propertyDescriptor.GetPropertyName(propertyName),
                             Type = ParameterType.Boolean,
                             Value = propertyDescriptor.GetValueOrNull(obj),
                             UnitType = unitCreator.TryCreateFromAttribute(propertyDescriptor, obj)
                         };
        }
    }
}
