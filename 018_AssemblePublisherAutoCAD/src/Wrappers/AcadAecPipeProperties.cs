/*
 * Builds a fixed set of pipe parameters from a DBObject, but only when its runtime type is the AEC
 * piping Pipe class; any other object gets an empty list. Values are read through dynamic binding,
 * and each read is wrapped so that a failing property is logged and skipped while the rest are
 * still added.
 */
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadAecPipeProperties : IHasParameters
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AcadAecPipeProperties(DBObject dbObject, IDrawingUnits drawingUnits)
        {
            Parameters = GetPipeParameters(dbObject, drawingUnits);
        }

        public IEnumerable<IParameter> Parameters { get; }

        private static List<IParameter> GetPipeParameters(DBObject dbObject, IDrawingUnits drawingUnits)
        {
            var parameters = new List<IParameter>();
            // This is an exact match on the full type name, so a derived or differently named type
            // also returns the empty list.
            if (dbObject.GetType().FullName != "Autodesk.Aec.Building.Piping.DatabaseServices.Pipe")
            {
                return parameters;
            }

            // With dynamic binding, StartPoint, EndPoint and AcadObject are resolved at runtime,
            // and a missing member throws inside the lambda, where TryAddParameter catches it.
            dynamic pipe = dbObject;
            TryAddParameter(parameters, "Start Elevation", () => pipe.StartPoint.Z, ParameterType.Distance, drawingUnits.Distance, "Placement");
            TryAddParameter(parameters, "End Elevation", () => pipe.EndPoint.Z, ParameterType.Distance, drawingUnits.Distance, "Placement");
            TryAddParameter(parameters, "Elevation", () => pipe.AcadObject.Elevation, ParameterType.Distance, drawingUnits.Distance, "Placement");
            // Unlike the three elevation values, Nominal Size is given an empty group.
            TryAddParameter(parameters, "Nominal Size", () => pipe.AcadObject.NominalSize, ParameterType.Distance, drawingUnits.Distance, "");

            return parameters;
        }

        /// <summary>
        /// getValue runs inside the try, so an exception from the getter or from the
        /// EditableParameter constructor is logged as a warning and only that parameter is left
        /// out, in call order.
        /// </summary>
        private static void TryAddParameter(List<IParameter> parameters, string name, Func<object> getValue, ParameterType type, string units = "", string group = "")
        {
            try
            {
                parameters.Add(new EditableParameter(name, getValue(), type, units, group));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not add parameter");
            }
        }
    }
}
