/*
 * Collects the objects and meshes to publish: meshes sit in Geometries under generated ids, and
 * each object points to one through GeometryId and places it with Transform. AddObject with a mesh
 * stores that mesh and gives the object the identity transform. The overload taking an id lets
 * several objects share one stored mesh, each with its own transform. The id counter is static, so
 * ids keep rising across every document instance.
 */
using Assemble.Public.Data.Geometry;
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Api.Publish
{
    public class AssembleDocument : Assemble.Public.Publish.ISourceDocument
    {
        public AssembleDocument()
        {
            this.Objects = new List<Public.Publish.IAssembleObject>();
            this.Geometries = new Dictionary<long, Mesh>();
        }

        public string Name { get; set; }
        
        public long Id { get; set; }
        
        public IList<Public.Publish.IAssembleObject> Objects { get; set; }

        public IList<Public.Publish.IAssembleAttachment> Attachments { get; set; }

        public IDictionary<long, Mesh> Geometries { get; set; }

        /// <summary>
        /// Shared by all instances and incremented before use, so the first id handed out is 1.
        /// </summary>
        private static long nextGeomId;
        public long AddGeometry(Mesh mesh)
        {
            nextGeomId++;

            this.Geometries[nextGeomId] = mesh;

            return nextGeomId;
        }

        public long AddObject(AssembleObject obj, Mesh mesh = null)
        {
            // Stays 0 when no mesh is given; AddGeometry never returns 0, so 0 means no geometry.
            long geomId = 0;
            if (mesh != null)
            {
                geomId = this.AddGeometry(mesh);
                obj.GeometryId = geomId;
                obj.Transform = Matrix4x4.Identity;
            }
            this.Objects.Add(obj);

            return geomId;
        }

        /// <summary>
        /// default(Matrix4x4) is the all-zero matrix, not Identity, so callers should pass a
        /// transform.
        /// </summary>
        public bool AddObject(AssembleObject obj, long geomId, Matrix4x4 transform = default(Matrix4x4))
        {
            Mesh realMesh = null;

            // The object is added and linked whatever the lookup finds; the result only reports
            // whether geomId named a stored mesh.
            var success = Geometries.TryGetValue(geomId, out realMesh);

            obj.GeometryId = geomId;
            obj.Transform = transform;
            this.Objects.Add(obj);


            return success;
        }
    }
}
