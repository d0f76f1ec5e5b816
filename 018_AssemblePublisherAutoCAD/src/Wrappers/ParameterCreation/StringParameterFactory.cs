/*
 * Turns a string-typed property, or a string object, into exactly one String parameter. Create is
 * an iterator, so its type check and ArgumentException occur when enumeration starts. Null or
 * empty values are stored as a single space. The unit type comes from
 * unitCreator.TryCreateFromAttribute for the descriptor and object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation
{
    public class StringParameterFactory : IParameterCreator
    {
        public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
        {
            return WrapperUtilities.IsObjectOrPropertyOfType(typeof(string), obj, propertyDescriptor);
        }

        public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string propertyName = null)
        {
            if (CanCreate(obj, propertyDescriptor) == false)
            {
                throw new System.ArgumentException("The StringParameterFactory cannot create a parameter for the non-string property " + WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName));
            }
            // The cast also passes a null value; CanCreate has already confirmed the string type.
            var propertyValue = (string)WrapperUtilities.GetValueOrNull(propertyDescriptor, obj);
            // A null or empty propertyValue becomes " ", so Value is never null or empty here.
            yield return new EditableParameter
                             {
                                 Name = WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName),
                                 Type = ParameterType.String,
                                 Value = string.IsNullOrEmpty(propertyValue) ? " " : propertyValue,
								 UnitType = unitCreator.TryCreateFromAttribute(propertyDescriptor, obj)
                             };
        }
    }
}
