/*
 * Flattens a COM-typed property into child parameters. CanCreate accepts a property whose object
 * type name contains "ComObject" and whose name is not blocked. Create reads the property value
 * and passes each child property that ParameterBuilder accepts back to ParameterBuilder. Each
 * resulting name is prefixed with the parent property name and a dot. ParameterBuilder must be
 * assigned before Create is enumerated. A RecursionAvoider limits how deep this nesting goes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation
{
    public class RecursiveParameterFactory : IParameterCreator
    {
        /// <summary>
        /// Used for the child properties; it may route COM-typed children back into this factory,
        /// which is what makes the creation recursive.
        /// </summary>
        public IParameterCreator ParameterBuilder { get; set; }

        //Avoid some base AutoCAD objects that cause an infinite recursion.
        List<string> _badNames = new List<string>
                          {
                              "AcadObject",
                              "Application",
                              "Count",
                              "Database",
                              "Document",
                              "Editor",
                              "Member",
                              "Object",
                              "ObjectLeftOnDisk",
                              "Style",
                              "System"
                          };

        public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
        {
            // Names are checked only when a descriptor is given, and only by exact property name.
            if (propertyDescriptor != null && _badNames.Contains(propertyDescriptor.Name))
            {
                return false;
            }
            var objType = WrapperUtilities.GetObjectType(obj, propertyDescriptor);
            return objType != null && objType.Name.Contains("ComObject");
        }

        public IEnumerable<IParameter> Create(object parent, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string propertyName = null)
        {
            // Create is an iterator, so this check and its exception run at the first MoveNext,
            // not at the call.
            if (CanCreate(parent, propertyDescriptor) == false)
            {
                throw new System.ArgumentException("The RecursiveParameterFactory cannot create a parameter for the property " + WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName));
            }
            var child = WrapperUtilities.GetValueOrNull(propertyDescriptor, parent);
            // A null property value yields no parameters and takes no depth.
            if (child != null)
            {
                // The using scope spans the whole yield loop. The depth stays raised until
                // enumeration ends or the enumerator is disposed, so nested calls into this
                // factory through ParameterBuilder see it.
                using (var comRecursionAvoider = new RecursionAvoider(propertyDescriptor, child))
                {
                    if (comRecursionAvoider.CanRecurse)
                    {
                        var properties = TypeDescriptor.GetProperties(child)
                            .Cast<PropertyDescriptor>()
                            .Where(prop => ParameterBuilder.CanCreate(child, prop));
                        foreach (var pd in properties)
                        {
                            // Each result is cast to EditableParameter by the foreach, so a nested
                            // creator yielding another IParameter type throws
                            // InvalidCastException.
                            foreach (EditableParameter item in ParameterBuilder.Create(child, unitCreator, pd, propertyName))
                            {
                                // A parent name P and a child name N give "P.N". Each nesting
                                // level adds its own prefix, so two levels give "P.Q.N".
                                item.Name = WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName) + "." + item.Name;
                                yield return item;
                            }
                        }
                    }
                }
            }
        }
    }
}
