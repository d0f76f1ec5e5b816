/*
 * Turns an AutoCAD property set, given directly or read through a property descriptor, into
 * parameters by walking the definitions of its property set definition and passing each non-null
 * value to a delegated builder. Each yielded parameter gets the set's definition name as its
 * source group. ParameterBuilder must be assigned and a transaction must be open before
 * enumeration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Adb = Autodesk.AutoCAD.DatabaseServices;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using NLog;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation
{
    /// <summary>
    /// Wrapper for creating parameters from a Property Set on Entities or Blocks.
    /// </summary>
    public class PropertySetParameterFactory
        : IParameterCreator
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        public IParameterCreator ParameterBuilder { get; set; }

        public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
        {
            return WrapperUtilities.IsObjectOrPropertyOfType("PropertySet", obj, propertyDescriptor);
        }

        public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator,
            PropertyDescriptor propertyDescriptor = null, string propertyName = null)
        {
            // Create is an iterator, so this check and exception run only when the result is first
            // enumerated.
            if (!CanCreate(obj, propertyDescriptor))
                throw new Exception("Cannot create a PropertySet with this value");

            dynamic propertySet = WrapperUtilities.GetValueOrNull(propertyDescriptor, obj);

            // A set with no database or an invalid definition yields an empty sequence.
            if (propertySet.Database != null && propertySet.PropertySetDefinition.IsValid) {
                var propertySetDefinitionName = propertySet.GetType().GetProperty("PropertySetDefinitionName").GetValue(propertySet, null);
                // The definition is opened read-only through the current top transaction, so the
                // caller's transaction must still be open while iterating.
                var transaction = propertySet.Database.TransactionManager.TopTransaction;
                var definitionObject = transaction.GetObject(propertySet.PropertySetDefinition, Adb.OpenMode.ForRead);

                foreach (var definition in definitionObject.Definitions) {
                    var definitionName = definition.Name;
                    var value = propertySet.GetAt(definition.Id);

                    if (value != null && ParameterBuilder.CanCreate((object)value)) {
                        // The definition name goes in as propertyName so the builder can label the
                        // value after its definition.
                        foreach (var parameter in ParameterBuilder.Create((object)value, unitCreator, propertyDescriptor: null, propertyName: definitionName)) {
                            // Reflection requires every parameter the builder returns to expose a
                            // settable SourceParameterGroup property.
                            parameter.GetType().GetProperty("SourceParameterGroup").SetValue(parameter, propertySetDefinitionName, null);
                            yield return parameter;
                        }
                    }
                }
            }
        }
    }
}
