/*
 * Carries one model object's identity, parameters and lazily built mesh, and registers it with a
 * GeometryBuilder. ExtractGeometry adds an instance keyed by GeometryId. The definition callback
 * forces the Lazy mesh and yields a definition only when that mesh has vertices. The instance
 * callback links the result back to this object's SourceDocumentId and Id, using GeometryTransform
 * as its matrix. Both overloads build the same definition and instance.
 */
using System;
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Wcf.Contracts.Interfaces;
using NLog;
using Autodesk.Navisworks.Api;
using Assemble.Publisher.Navisworks.Extractors;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Assemble.Publisher.Navisworks.Document
{
    public class NavisworksObject : IObject, IHasParameters, IHasGeometry
    {
        public long SourceDocumentId { get; set; }
        public long Id { get; set; }
        public string UniqueId { get; set; }
        public long TypeId { get; set; }
        public string Name { get; set; }
        public bool IsType { get; set; }
        public bool IsNullType { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// A new empty array is returned on each read.
        /// </summary>
        public IEnumerable<IParameter> AdditionalParameters => new IParameter[]{};
        public IEnumerable<string> TypeParameterNames { get; set; }

        /// <summary>
        /// Both elevations always read null for these objects.
        /// </summary>
        public double? TopLevelElevation => null;
        public double? BaseLevelElevation => null;
        public IEnumerable<IParameter> Parameters { get; set; }
        public bool NestedInstances { get; set; }

        public long GeometryId { get; set; }
        /// <summary>
        /// The mesh is built only when its Value is first read, which happens inside the definition
        /// callback passed to the builder.
        /// </summary>
        public Lazy<Mesh> Geometry { get; set; }
        public MeshDetail meshDetail { get; set; }


        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void ExtractGeometry(GeometryBuilder geometryBuilder)
        {
            Logger.Trace("ExtractGeometry: '{Id}' ('{GeometryId}')", Id, GeometryId);

            // GeometryId is a long but the builder key is an int. In an unchecked context, ids
            // above int.MaxValue wrap to a different key.
            geometryBuilder.AddInstance((int) GeometryId
                , k =>
                {
                    // Reading Geometry.Value forces the Lazy mesh. The second read on the next
                    // line returns the same cached mesh.
                    var def = Geometry?.Value == null ? null : new GeometryDefinition();
                    def?.Renderables.Add(Geometry.Value);
                    // A definition whose mesh has zero vertices is reported as null, the same as
                    // having no mesh at all.
                    if (def == null || def.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) == 0) return null;
                    return def;
                }
                , def => new GeometryInstance
                {
                    SourceDocumentId = SourceDocumentId, SourceId = Id,
                    Transform = GeometryTransform.ToMatrix4x4()
                }
            );
        }

        public void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride)
        {
            Logger.Trace("ExtractGeometry: '{Id}' ('{GeometryId}')", Id, GeometryId);

            geometryBuilder.AddInstance((int) GeometryId
                , k =>
                {
                    var def = Geometry?.Value == null ? null : new GeometryDefinition();
                    def?.Renderables.Add(Geometry.Value);
                    if (def == null || def.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) == 0) return null;
                    return def;
                }
                , def => new GeometryInstance
                {
                    SourceDocumentId = SourceDocumentId, SourceId = Id,
                    Transform = GeometryTransform.ToMatrix4x4()
                }
            );
        }

        /// <summary>
        /// Defaults to identity, so an object whose transform is never set is placed with no move,
        /// turn or scale.
        /// </summary>
        public Matrix3D GeometryTransform { get; set; } = Matrix3D.Identity;
    }
}
