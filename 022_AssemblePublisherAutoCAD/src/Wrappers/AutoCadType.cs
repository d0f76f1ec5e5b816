/*
 * Abstract base for type wrappers: subclasses supply identity and parameters, while the object
 * members are fixed so every instance reports itself as a type, not hidden, with no level
 * elevations and no geometry.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public abstract class AutoCadType : AutoCadBase, IObject, IHasParameters, IHasGeometry
{
    protected AutoCadType(BuildingWorks buildingWorks) : base(buildingWorks)
    { }

    #region IHasParameters

    public abstract IEnumerable<IParameter> AdditionalParameters { get; }
    /// <summary>
    /// Defaults to true, so hidden parameters are included unless a caller turns this off.
    /// </summary>
    public bool IncludeHiddenParameters { get; set; } = true;
    public abstract long Id { get; }
    public abstract string Name { get; }
    public abstract IEnumerable<IParameter> Parameters { get; }
    public abstract long TypeId { get; }
    public abstract IEnumerable<string> TypeParameterNames { get; }
    public abstract string UniqueId { get; }
    public abstract bool IsNullType { get; }

    #endregion

    #region IObject

    public double? BaseLevelElevation => null;

    public bool IsType => true;

    public bool IsHidden => false;

    public double? TopLevelElevation => null;

    #endregion

    /// <summary>
    /// Builds an integer parameter with an empty unit type that subclasses can add to their
    /// parameter lists to record which source document they came from.
    /// </summary>
    protected static IParameter GetSourceDocIdParameter(long sourceDocId)
    {
        return new EditableParameter
        {
            Name = "Source Document Id",
            Value = sourceDocId,
            Type = ParameterType.Integer,
            UnitType = ""
        };
    }

    public override string ToString()
    {
        return WrapperUtilities.IObjectToString(this);
    }

    #region IHasGeometry

    public MeshDetail meshDetail { get; set; }

    /// <summary>
    /// Empty body, so types add nothing to the builder whatever visibilityOverride is.
    /// </summary>
    public void ExtractGeometry(GeometryBuilder builder, bool visibilityOverride)
    { }

    #endregion
}
