/*
 * Collects one source document's objects, attachments and meshes for publishing. Meshes are stored
 * under generated ids, and objects point at them through GeometryId. GetCategories in the
 * publishing client later groups these objects and looks up the ids.
 */
using Assemble.Public.Data.Geometry;
using Assemble.Public.Publish;
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Api.Publish
{
    public class AssembleDocument : ISourceDocument
    {
        /// <summary>
        /// Static, so one counter is shared by every document. The increment runs before the store,
        /// so the first id is 1 and 0 is left to mean no geometry.
        /// </summary>
        private static long nextGeomId = 0;

        public AssembleDocument()
        {
            Objects = new List<IAssembleObject>();
            Geometries = new Dictionary<long, Mesh>();
        }

        public string Name { get; set; }
        public long Id { get; set; }
        public IList<IAssembleObject> Objects { get; set; }
        /// <summary>
        /// The constructor does not create this list, so it starts null; GetCategories skips
        /// attachments when this is null or empty.
        /// </summary>
        public IList<IAssembleAttachment> Attachments { get; set; }
        public IDictionary<long, Mesh> Geometries { get; set; }

        public long AddGeometry(Mesh mesh)
        {
            nextGeomId++;

            Geometries[nextGeomId] = mesh;

            return nextGeomId;
        }

        /// <summary>
        /// When mesh is null this returns 0 and leaves the object's GeometryId and Transform as
        /// they were.
        /// </summary>
        public long AddObject(AssembleObject obj, Mesh mesh = null)
        {
            long geomId = 0;
            if (mesh != null)
            {
                geomId = AddGeometry(mesh);

                obj.GeometryId = geomId;
                obj.Transform = Matrix4x4.Identity;
            }

            Objects.Add(obj);

            return geomId;
        }

        /// <summary>
        /// Links the object to geomId without checking it first; the return only says whether the
        /// id was found. The default transform is the all-zero matrix, not Identity.
        /// </summary>
        public bool AddObject(AssembleObject obj, long geomId, Matrix4x4 transform = default(Matrix4x4))
        {
            bool foundGeom = Geometries.TryGetValue(geomId, out var mesh);

            obj.GeometryId = geomId;
            obj.Transform = transform;

            Objects.Add(obj);

            return foundGeom;
        }
    }
}
