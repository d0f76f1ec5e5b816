/*
 * Turns the properties of a DBObject's AcadObject into parameters. Each property descriptor first
 * goes through special handling, which covers Solid3d volume and drops Material. Otherwise the
 * first factory that accepts the property produces zero or more parameters for it. The list is
 * built in the constructor, so _drawingUnits must already be set when GetParameters runs.
 */
using System.Linq;
using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Publisher.Common.Publishing;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using System.Collections.Generic;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadComObjectParameters : IHasParameters
    {
        /// <summary>
        /// Order matters here: FirstOrDefault takes the first factory whose CanCreate returns true,
        /// so IgnorePropertyNameParameterFactory is checked before the string and double factories.
        /// </summary>
        private static readonly List<IParameterCreator> Factories = new List<IParameterCreator>()
        {
            new IgnorePropertyNameParameterFactory(),
            new StringParameterFactory(),
            new DoubleParameterFactory()
        };

        private readonly List<IParameter> _parameters;
        private readonly IDrawingUnits _drawingUnits;

        public AcadComObjectParameters(DBObject dbObject, IUnitCreator unitCreator, IDrawingUnits drawingUnits)
        {

            // This must be assigned before the next line, because enumerating GetParameters calls
            // HandleSpecialParameters, which reads _drawingUnits.Volume.
            _drawingUnits = drawingUnits;
            // Copying into a List runs the lazy iterator once, here in the constructor, and
            // Parameters then returns that same list each time.
            _parameters = new List<IParameter>(GetParameters(dbObject, unitCreator));
        }

        public IEnumerable<IParameter> Parameters => _parameters;

        private IEnumerable<IParameter> GetParameters(DBObject dbObject, IUnitCreator unitCreator)
        {
            foreach (PropertyDescriptor propertyDescriptor in TypeDescriptor.GetProperties(dbObject.AcadObject).Cast<PropertyDescriptor>())
            {
                // A true result means the property is handled: a non-null parameter is yielded,
                // and the factories are skipped either way.
                if (HandleSpecialParameters(dbObject, propertyDescriptor, out IParameter parameter))
                {
                    if (parameter != null)
                        yield return parameter;

                    continue;
                }

                IParameterCreator factory = Factories.FirstOrDefault(f => f.CanCreate(dbObject.AcadObject, propertyDescriptor));
                if (factory == null)
                    continue;

                // One property can yield several parameters from a factory.
                foreach (IParameter parameterResult in factory.Create(dbObject.AcadObject, unitCreator, propertyDescriptor, null))
                    yield return parameterResult;
            }
        }

        private bool HandleSpecialParameters(DBObject dbObject, PropertyDescriptor propertyDescriptor, out IParameter specialParam)
        {
            if(dbObject is Solid3d && propertyDescriptor.Name == "Volume")
            {
                var value = propertyDescriptor.GetValue(dbObject.AcadObject);
                // Any other value type falls through to the final return false, so the factories
                // handle it. A double such as 12.5 becomes a Distance-typed parameter with the
                // volume units.
                if (value is null || value is double)
                {
                    specialParam = new EditableParameter(propertyDescriptor.Name, value, ParameterType.Distance, _drawingUnits.Volume, null);
                    return true;
                }
            }
            else if(propertyDescriptor.Name == "Material")
            {
                // Returning true with null drops Material from the output for every object.
                specialParam = null;
                return true;
            }

            specialParam = null;
            return false;
        }
    }
}
