/*
 * Represents one published element, either an instance or a type, with its identity, level
 * elevations, parameter lists and an optional mesh. ExtractGeometry hands the mesh to a
 * GeometryBuilder, keyed by GeometryId.
 */
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Wcf.Contracts.Interfaces;

namespace Assemble.Api.Publish
{
    class AsmObject : IObject, IHasParameters, IHasGeometry
    {
        public MeshDetail meshDetail { get; set; }
        public void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride)
        {
            // The first lambda returns a definition that wraps the mesh, or null when Geometry is
            // null. The second builds the instance and tags it with SourceDocumentId and Id, so
            // the geometry can be traced back to its element.
            geometryBuilder.AddInstance((int)GeometryId
                , k => Geometry != null
                    ? new GeometryDefinition { Renderables = { Geometry } }
                    : null
                , def => new GeometryInstance
                {
                    SourceDocumentId = SourceDocumentId,
                    SourceId = Id
                });
        }

        public long Id { get; set; }
        public long SourceDocumentId { get; set; }
        public string UniqueId { get; set; }
        public long TypeId { get; set; }
        public string Name { get; set; }
        public bool IsType { get; set; }
        public bool IsNullType { get; set; }
        public bool IsHidden { get; set; }

        public double? TopLevelElevation { get; set; }
        public double? BaseLevelElevation { get; set; }
        public IEnumerable<IParameter> Parameters { get; set; } = new IParameter[0];
        public IEnumerable<IParameter> AdditionalParameters { get; set; } = new IParameter[0];
        public IEnumerable<string> TypeParameterNames { get; set; } = new string[0];
        public long GeometryId { get; set; }
        public Mesh Geometry { get; set; }
    }
}
