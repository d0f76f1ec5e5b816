/*
 * Turns a fixed set of properties on Civil 3D structure objects into editable parameters.
 * CanCreate accepts an object only when its runtime full type name is the structure type and the
 * property name is Rotation, StartPoint, EndPoint or ControlSumpBy, or appears in one of the two
 * name lists. Create repeats that check and reads the value through
 * WrapperUtilities.GetValueOrNull. It yields at most one parameter: Rotation as a double in
 * radians, length names as doubles in the drawing's distance unit, and the rest as strings.
 */
using System.ComponentModel;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class Civil3DStructurePropertyFactory : Wrappers.ParameterCreation.IParameterCreator
{
    /// <summary>
    /// Supplies the distance unit label for every length parameter; it is read on each Create call
    /// rather than stored at construction.
    /// </summary>
    private readonly Common.Publishing.IDrawingUnits _drawingUnits;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Create publishes these names as double parameters in _drawingUnits.Distance, and adding a
    /// name here also makes CanCreate accept it.
    /// </summary>
    private static readonly IEnumerable<string> LengthProperties =
    [
        "InnerDiameterOrWidth",
        "DiameterOrWidth",
        "InnerLength",
        "Length",
        "Height",
        "SurfaceAdjustmentValue",
        "RimElevation",
        "RimToSumpHeight",
        "SumpDepth",
        "SumpElevation",
        "FloorThickness",
        "WallThickness",
        "PipeUpperTopDepth",
        "PipeLowestBottomDepth",
    ];

    private static readonly IEnumerable<string> StringProperties =
    [
        "Frame",
        "Grate",
        "Cover",
    ];

    public Civil3DStructurePropertyFactory(Common.Publishing.IDrawingUnits drawingUnits)
    {
        _drawingUnits = drawingUnits;
    }

    public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
    {
        return IsCivil3DStructure(obj) && CanHandleProperty(propertyDescriptor);
    }

    private static bool IsCivil3DStructure(object obj)
    {
        // Comparing the full type name as text means the check needs no compile-time reference to
        // the Civil 3D type; obj must not be null, because GetType is called on it.
        return obj.GetType().FullName == "Autodesk.Civil.DatabaseServices.Structure";
    }

    private static bool CanHandleProperty(PropertyDescriptor propertyDescriptor)
    {
        if (propertyDescriptor == null)
        {
            return false;
        }

        return propertyDescriptor.Name == "Rotation" ||
               propertyDescriptor.Name == "StartPoint" ||
               propertyDescriptor.Name == "EndPoint" ||
               propertyDescriptor.Name == "ControlSumpBy" ||
               StringProperties.Contains(propertyDescriptor.Name) ||
               LengthProperties.Contains(propertyDescriptor.Name);
    }

    public IEnumerable<Domain.Interfaces.IParameter> Create(
        object obj,
        IUnitCreator unitCreator,
        PropertyDescriptor propertyDescriptor = null,
        string propertyName = null)
    {
        // Create is an iterator, so the ArgumentException below is raised only when the result is
        // first enumerated, not at the call. An explicit propertyName overrides the descriptor's
        // name for the switch and list lookups, while CanCreate still checks the descriptor's own
        // name; if the override matches none of them, nothing is yielded.
        var name = WrapperUtilities.GetPropertyName(propertyDescriptor, propertyName);
        if (!CanCreate(obj, propertyDescriptor))
        {
            throw new ArgumentException("Cannot create a parameter for the C3D Structure property " + name);
        }

        var value = WrapperUtilities.GetValueOrNull(propertyDescriptor, obj);

        switch (name)
        {
            case "Rotation":
                yield return GetDoubleProperty(name, value, "Radians");
                yield break;
            case "StartPoint":
                yield return GetStringProperty(name, value);
                yield break;
            case "EndPoint":
                yield return GetStringProperty(name, value);
                yield break;
            case "ControlSumpBy":
                yield return GetStringProperty(name, value);
                yield break;
        }

        if (StringProperties.Contains(name))
        {
            yield return GetStringProperty(name, value);
            yield break;
        }

        if (LengthProperties.Contains(name))
        {
            yield return GetDoubleProperty(name, value, _drawingUnits.Distance);
        }
    }

    private static Domain.Interfaces.IParameter GetDoubleProperty(string name, object value, string units = "")
    {
        return new EditableParameter(name, value, Domain.Interfaces.ParameterType.Double, units);
    }

    private static Domain.Interfaces.IParameter GetStringProperty(string name, object value)
    {
        // A null value becomes an empty string rather than a null parameter value.
        return new EditableParameter(name, value == null ? "" : value.ToString(), Domain.Interfaces.ParameterType.String);
    }
}
