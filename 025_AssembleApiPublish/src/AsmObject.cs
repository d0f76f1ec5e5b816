/*
 * Describes one published object: its identity, type link, elevations, mesh and parameter
 * collections. ExtractGeometry hands it to a GeometryBuilder under its GeometryId, with one
 * callback that builds the shared geometry definition from the mesh and another that builds the
 * per-object instance.
 */
using Assemble.Public.Data.Geometry;
using Assemble.Domain.Interfaces;
using System.Collections.Generic;
using Assemble.Dto.Contracts.Interfaces;


namespace Assemble.Api.Publish
{
    internal class AsmObject : IObject, IHasParameters, IHasGeometry
    {
        public MeshDetail meshDetail { get; set; }

        public void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride)
        {
            // GeometryId is narrowed from long to int for the builder's key.
            geometryBuilder.AddInstance((int) GeometryId,
                k =>
                {
                    // With no mesh assigned, the definition callback yields null instead of an
                    // empty definition.
                    if (Geometry == null) return null;
                    return new GeometryDefinition {Renderables = {Geometry}};
                },
                def => new GeometryInstance { SourceDocumentId = SourceDocumentId,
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

        public long GeometryId { get; set; }

        public Mesh Geometry { get; set; }

        public IEnumerable<IParameter> Parameters { get; set; } = new IParameter[0];
		
		public bool IncludeHiddenParameters { get; set; }

        public IEnumerable<IParameter> AdditionalParameters { get; set; } = new IParameter[0];

        public IEnumerable<string> TypeParameterNames { get; set; } = new string[0];
    }
}
