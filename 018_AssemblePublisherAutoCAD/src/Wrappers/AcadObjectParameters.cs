using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using System.Collections.Generic;
using System.Linq;
using AE = Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// Wraps an object's parameters for publishing, rewriting Layer values and dropping Material
    /// when it is "ByLayer"; all other parameters pass through unchanged and in order.
    /// </summary>
    public class AcadObjectParameters : IHasParameters
    {
        public AcadObjectParameters(AE.DBObject dbObject, IParameterCreator parameterCreator, IUnitCreator unitCreator)
        {
            var properties = new List<IParameter>();

            foreach (var parameter in dbObject.GetParameters(parameterCreator, unitCreator))
            {
                switch (parameter.Name)
                {
                    // Assumes a Layer parameter is an EditableParameter holding a string; anything
                    // else makes the casts throw. With no '|' the whole name is kept, e.g.
                    // "Site|Walls" gives "Walls".
                    case "Layer":
                    {
                        // Where needed, most notably when publishing xrefs, publish Layer as only the displayed part of the Layer rather than the whole xref path
                        ((EditableParameter) parameter).Value = ((string) parameter.Value).Split('|').Last();
                        break;
                    }

                    case "Material":
                    {
                        // Smart meshes do not seem to have default material property until displaced or empty until rendered. Exclude from publish.
                        if ("ByLayer".Equals(parameter.Value))
                        {
                            // Skips the Add below, so the parameter is not published at all.
                            continue;
                        }

                        break;
                    }
                }

                properties.Add(parameter);
            }

            Parameters = properties;
        }

        public IEnumerable<IParameter> Parameters { get; }
    }
}
