using System;
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// Base for type objects. A type never has level elevations, is never hidden, and produces no
    /// geometry.
    /// </summary>
    public abstract class AutoCadType : AutoCadBase, IObject
    {
        protected AutoCadType(BuildingWorks buildingWorks) : base(buildingWorks)
        {
        }

        /// <summary>
        /// The unique identifier for the type
        /// </summary>
        public abstract long Id { get; }
        public abstract string Name { get; }
        public abstract IEnumerable<IParameter> Parameters { get; }
        public abstract long TypeId { get; }
        public abstract IEnumerable<string> TypeParameterNames { get; }
        public abstract string UniqueId { get; }
        /// <summary>
        /// Defaults to true, so hidden parameters are included unless a caller turns them off.
        /// </summary>
        public bool IncludeHiddenParameters { get; set; } = true;

        /// <summary>
        /// Whether the object is a null implementation (used for missing relationships in the interface API)
        /// </summary>
        public abstract bool IsNullType { get; }

        /// <summary>
        /// The elevation of the bottom of the level constraint
        /// </summary>
        public double? BaseLevelElevation => null;

        public bool IsType => true;
        public bool IsHidden => false;

        /// <summary>
        /// The elevation of the top of the space or null if none was found
        /// </summary>
        public double? TopLevelElevation => null;

        /// <summary>
        /// Gets or sets the mesh detail.
        /// </summary>
        /// <value> The mesh detail. </value>
        public MeshDetail meshDetail { get; set; }

        /// <summary>
        /// Left empty on purpose, because a type has no placed geometry to extract.
        /// </summary>
        public void ExtractGeometry(GeometryBuilder builder, bool visibilityOverride)
        {
        }

        // Need to add implemented abstract Parameters property to new AutoCAD object types
        // to preserve parameter values and access any new properties.
        public abstract IEnumerable<IParameter> AdditionalParameters { get; }

        public override string ToString()
        {
            return WrapperUtilities.IObjectToString(this);
        }

        /// <summary>
        /// Exposes the source document id as an integer parameter with no unit, so published
        /// objects can be traced back to their drawing.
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
    }
}
