/*
 * Turns the properties of Civil 3D gravity pipes and pressure pipes into publishable parameters.
 * CanCreate accepts a property only when the object's runtime type name is one of the two pipe
 * types, a descriptor is supplied, and one of the inner factories accepts it. Create hands the
 * property to the first inner factory in list order that accepts it, then passes each result
 * through TransformParameter. That step drops some properties, renames or regroups others, assigns
 * drawing distance units and formats slope as a percentage. For the inner diameter property it
 * also adds derived start and end location and elevation parameters. Pipe geometry is read through
 * dynamic member access, so a read failure is logged and replaced with a default instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Common.Core;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.ComponentModel;


// ReSharper disable once CheckNamespace

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    ///     Class to wrap db objects as parameters. like Autodesk.Civil.DatabaseServices.Pipe
    /// </summary>
    public class Civil3DPipePropertyFactory : ParameterCreation.IParameterCreator
    {
        /// <summary>
        /// Receives warnings when dynamic reads of pipe geometry fail in the length and location
        /// helpers.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Order matters because Create uses the first factory whose CanCreate returns true, so the
        /// ignore factory gets the first chance to claim a property before the typed factories.
        /// </summary>
        private static readonly List<ParameterCreation.IParameterCreator> Factories = new List<ParameterCreation.IParameterCreator>
        {
            new ParameterCreation.IgnorePropertyNameParameterFactory(),
            new ParameterCreation.StringParameterFactory(),
            new ParameterCreation.DoubleParameterFactory(),
            new ParameterCreation.IntParameterFactory(),
            new ParameterCreation.EnumParameterFactory()

        };

        /// <summary>
        /// Group names written to SourceParameterGroup to place transformed and derived parameters
        /// under a heading.
        /// </summary>
        private static readonly string GeometryGroup = "Geometry";
        private static readonly string HydraulicGroup = "Hydraulic Properties";
        private static readonly string PartDataGroup = "Part Data";
        private static readonly string GeneralGroup = "General";
        private static readonly string IdentityGroup = "Identity Data";

        /// <summary>
        /// Its Distance name becomes the UnitType of length-like parameters, and it is compared
        /// with "Meter" and "Foot" to pick a flow rate unit.
        /// </summary>
        private readonly IDrawingUnits _drawingUnits;

        public Civil3DPipePropertyFactory(IDrawingUnits drawingUnits)
        {
            _drawingUnits = drawingUnits;
        }

        public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
        {
            // The descriptor must be non-null here even though its parameter defaults to null, so
            // a call without one is always refused.
            return IsCivil3DPipe(obj) && propertyDescriptor != null && Factories.Any(f => f.CanCreate(obj, propertyDescriptor));
        }

        private static bool IsCivil3DPipe(object obj)
        {
            // Matching is by exact full type name, so a type whose name differs from the two
            // listed ones is not treated as a pipe.
            return IsPipe(obj) || IsPressurePipe(obj);
        }

        /// <summary>
        ///     Create parameters from a Pipe
        /// </summary>
        /// <param name="dbObject"></param>
        /// <param name="unitCreator"></param>
        /// <param name="propertyDescriptor"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public IEnumerable<IParameter> Create(object dbObject, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string propertyName = null)
        {
            // Create does not recheck the pipe type, and because it is an iterator, nothing here
            // runs until the result is enumerated; if no factory accepts, the sequence is empty.
            var factory = Factories.FirstOrDefault(f => f.CanCreate(dbObject, propertyDescriptor));

            if (factory != null)
            {
                var parameters = factory.Create(dbObject, unitCreator, propertyDescriptor);
                // tranforms pipe and nested pipe parameters
                foreach (var parameter in parameters)
                {
                    // Every parameter from an inner factory must be an EditableParameter, because
                    // the cast throws InvalidCastException for any other IParameter type.
                    foreach (var transformedParameter in TransformParameter(dbObject, (EditableParameter) parameter))
                    {
                        yield return transformedParameter;
                    }
                }
            }
        }
        private IEnumerable<IParameter> TransformParameter(object dbObject, EditableParameter parameter)
        {
            // The outer switch removes the listed properties by yielding nothing, and the inner
            // switch adjusts the rest. The outer switch sees only the original name, so a
            // parameter renamed later to Length3D or Length2D replaces the dropped native value
            // instead of being removed itself.
            switch (parameter.Name)
            {
                case "StartStation":
                case "EndStation":
                case "StartOffset":
                case "EndOffset":
                case "HoldOnResizeType":
                case "AutomaticallyBoundSpaces":
                case "LayerKey":
                case "Bearing":
                case "RuleSetStyleName":
                case "Length3D":
                case "Length2D":
                    // Leaving without a yield omits the parameter from the output entirely.
                    break;
                default:
                    switch (parameter.Name)
                    {
                        case "InnerDiameterOrWidth":
                            // InnerDiameterOrWidth produces location parameters only for a gravity
                            // Pipe; those derived parameters are yielded before the diameter
                            // parameter itself, which follows at the end of the switch.
                            parameter.UnitType = _drawingUnits.Distance;
                            if (IsPipe(dbObject) && parameter.Value is double innerPipeDiameter)
                            {
                                foreach (var p in ProcessLocationProperties(dbObject, innerPipeDiameter))
                                {
                                    yield return p;
                                }
                            }
                            break;
                        case "InnerDiameter":
                            parameter.UnitType = _drawingUnits.Distance;
                            // Pressure pipes report InnerDiameter instead, and this is the branch
                            // that produces their location parameters.
                            if (IsPressurePipe(dbObject) && parameter.Value is double innerDiameter)
                            {
                                foreach (var p in ProcessLocationProperties(dbObject, innerDiameter))
                                {
                                    yield return p;
                                }
                            }
                            break;
                        case "Slope":
                            // Format as a percentage value and add the '%' character
                            parameter.Value = $"{((double)parameter.Value * 100):0.##}%";
                            // The type changes to Text because the value is now a formatted
                            // string.
                            parameter.Type = ParameterType.Text;
                            parameter.SourceParameterGroup = GeometryGroup;
                            break;
                        case "Radius":
                            parameter.UnitType = _drawingUnits.Distance;
                            break;
                        case "CoverOfEndpoint":
                            // Renamed so that the end cover appears as EndCover under the Geometry
                            // group.
                            parameter.Name = "EndCover";
                            parameter.UnitType = _drawingUnits.Distance;
                            parameter.SourceParameterGroup = GeometryGroup;
                            break;
                        case "CoverOfStartPoint":
                            parameter.Name = "StartCover";
                            parameter.UnitType = _drawingUnits.Distance;
                            parameter.SourceParameterGroup = GeometryGroup;
                            break;
                        case "MinimumCover":
                        case "MaximumCover":
                            parameter.UnitType = _drawingUnits.Distance;
                            parameter.SourceParameterGroup = GeometryGroup;
                            break;
                        case "EndOffset":
                        case "StartOffset":
                        case "EndStation":
                        case "StartStation":
                            parameter.SourceParameterGroup = GeometryGroup;
                            break;
                        case "Length3DToInsideEdge":
                            parameter.UnitType = _drawingUnits.Distance;
                            parameter.SourceParameterGroup = GeometryGroup;
                            break;
                        case "Length3DCenterToCenter":
                            parameter.Name = "Length3D";
                            parameter.UnitType = _drawingUnits.Distance;
                            parameter.SourceParameterGroup = GeometryGroup;
                            // A null native value is replaced by the endpoint distance, which is
                            // 0.0 if the geometry cannot be read.
                            parameter.Value = parameter.Value ?? CalculatePipeLength3D(dbObject);
                            // An extra "Length" parameter with the same value, type and unit is
                            // yielded before the Length3D parameter; this constructor call sets no
                            // group.
                            yield return new EditableParameter("Length", parameter.Value, parameter.Type, parameter.UnitType);
                            break;
                        case "Length2DCenterToCenter":
                            parameter.Name = "Length2D";
                            parameter.UnitType = _drawingUnits.Distance;
                            parameter.SourceParameterGroup = GeometryGroup;
                            // The 2D length is the horizontal projection: for a start at (0,0,0)
                            // and an end at (3,4,12), Length3D is 13 and Length2D is 5.
                            parameter.Value = parameter.Value ?? CalculatePipeLength2D(dbObject);
                            break;
                        case "PartSizeName":
                        case "Material":
                        case "PartType":
                        case "PartSubType":
                        case "PartDescription":
                        case "Description":
                        case "CrossSectionalShape":
                            parameter.SourceParameterGroup = PartDataGroup;
                            break;
                        case "NetworkName":
                        case "Name":
                            parameter.SourceParameterGroup = IdentityGroup;
                            break;
                        case "FlowDirection":
                        case "RefAlignmentName":
                        case "RefSurfaceName":
                            parameter.SourceParameterGroup = GeneralGroup;
                            break;

                        #region hydraulic properties

                        case "OuterDiameterOrWidth":
                        case "OuterDiameter":
                        case "OuterHeight":
                        case "InnerHeight":
                        case "WallThickness":
                            parameter.UnitType = _drawingUnits.Distance;
                            break;
                        case "JunctionLoss":
                            parameter.SourceParameterGroup = HydraulicGroup;
                            break;
                        case "HydraulicGradeLineUp":
                        case "HydraulicGradeLineDown":
                        case "EnergyGradeLineUp":
                        case "EnergyGradeLineDown":
                            parameter.UnitType = _drawingUnits.Distance;
                            parameter.SourceParameterGroup = HydraulicGroup;
                            break;
                        case "FlowRate":
                            parameter.SourceParameterGroup = HydraulicGroup;
                            // A unit is set only for Meter or Foot drawings; with any other
                            // distance unit, the flow rate keeps whatever unit the inner factory
                            // gave it.
                            if (_drawingUnits.Distance == "Meter")
                            {
                                parameter.UnitType = "Cubic Meters Per Second";
                            }
                            else if (_drawingUnits.Distance == "Foot")
                            {
                                parameter.UnitType = "Cubic Feet Per Second";
                            }
                            break;
                        case "ReturnPeriod":
                            parameter.SourceParameterGroup = HydraulicGroup;
                            break;

                        #endregion
                        default:
                            break;
                    }
                    // Each parameter not dropped by the outer switch is yielded exactly once here,
                    // after any extra parameters from its case.
                    yield return parameter;
                    break;
            }
        }

        /// <summary>
        /// Reads StartPoint and EndPoint dynamically and returns the straight-line distance between
        /// them, or 0.0 with a logged warning if any member access fails.
        /// </summary>
        private static double CalculatePipeLength3D(object dbObject)
        {
            var length = 0.0;
            try
            {
                dynamic pipe = dbObject;
                var startToEnd = pipe.EndPoint.GetAsVector() - pipe.StartPoint.GetAsVector();
                length = startToEnd.Length;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to calculate pipe length property value");
            }

            return length;
        }

        private static double CalculatePipeLength2D(object dbObject)
        {
            var length = 0.0;
            try
            {
                dynamic pipe = dbObject;
                var startToEnd = pipe.EndPoint.GetAsVector() - pipe.StartPoint.GetAsVector();
                // Zeroing Z measures only the plan distance, ignoring the change in elevation
                // between the ends.
                var flattenedStartToEnd = new Vector3d(startToEnd.X, startToEnd.Y, 0);
                length = flattenedStartToEnd.Length;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to calculate pipe length property value");
            }

            return length;
        }

        /// <summary>
        /// The appurtenent locations are given as elevations as if the pipe was on it's bottom. So the treat the pipe elevation data as the invert elevation
        /// and appurtenance values will be set after the StartInvertElevation and EndInvertElevation values.
        /// </summary>
        /// <param name="dbObject"></param>
        /// <param name="innerDiameter"></param>
        /// <returns></returns>
        private IEnumerable<IParameter> ProcessLocationProperties(object dbObject, double innerDiameter)
        {
            // These are nullable so that a failed geometry read suppresses the matching output
            // block below instead of emitting misleading zeros.
            double? startElevation = null;
            double? endElevation = null;
            double? outerRadius = null;
            Point3d start = default;
            Point3d end = default;

            // The invert is centerline minus inner radius for both pipe kinds.
            var innerRadius = innerDiameter / 2;
            try
            {
                dynamic pipe = dbObject;
                start = pipe.StartPoint;
                end = pipe.EndPoint;
                // The elevations are set only after both points are read, so either both are set
                // or neither is.
                startElevation = start.Z;
                endElevation = end.Z;
                // A gravity pipe uses its inner radius as the crown offset. For example, a
                // pressure pipe with centerline 100, inner diameter 0.3 and outer diameter 0.35
                // gets a crown of 100.175 and an invert of 99.85.
                outerRadius = IsPressurePipe(dbObject) ? pipe.OuterDiameter / 2 : innerRadius;
            }
            catch (Exception ex)
            {
                // If only the OuterDiameter read fails, the elevations are already set, so the
                // parameters are still emitted, but the crown values become null through nullable
                // arithmetic.
                Logger.Warn(ex, "Failed to calc start/end invert elevation properties for Civil3D Pipe");
            }

            var units = _drawingUnits.Distance;
            // Each block yields easting and northing from X and Y, followed by the centerline,
            // crown and invert elevations, all in drawing distance units under the Geometry group.
            if (startElevation != null)
            {
                yield return new EditableParameter("StartEasting", start.X, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("StartNorthing", start.Y, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("StartCenterlineElevation", startElevation, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("StartCrownElevation", startElevation + outerRadius, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("StartInvertElevation", startElevation - (innerRadius), ParameterType.Double, units, GeometryGroup);
            }
            if (endElevation != null)
            {
                yield return new EditableParameter("EndEasting", end.X, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("EndNorthing", end.Y, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("EndCenterlineElevation", endElevation, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("EndCrownElevation", endElevation + outerRadius, ParameterType.Double, units, GeometryGroup);
                yield return new EditableParameter("EndInvertElevation", endElevation - (innerRadius), ParameterType.Double, units, GeometryGroup);

            }
        }

        private static bool IsPipe(object dbObject)
        {
            // Compares against the gravity pipe type name; IsPressurePipe below does the same for
            // pressure pipes.
            return dbObject.GetType().FullName == "Autodesk.Civil.DatabaseServices.Pipe";
        }

        private static bool IsPressurePipe(object dbObject)
        {
            return dbObject.GetType().FullName == "Autodesk.Civil.DatabaseServices.PressurePipe";
        }
    }
}
