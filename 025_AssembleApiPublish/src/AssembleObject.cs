/*
 * Data holder for one published element: its naming strings, type, properties, and a mesh
 * reference resolved through the owning document's Geometries.
 */
using Assemble.Public.Data.Geometry;
using Assemble.Public.Publish;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Api.Publish
{
    public class AssembleObject : IAssembleObject
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string FamilyName { get; set; }
        public Public.Publish.IAssembleType Type { get; set; }
        public IEnumerable<IAssembleProperty> Properties { get; set; }
        /// <summary>
        /// 0 when AssembleDocument.AddObject got no mesh; otherwise a key into
        /// AssembleDocument.Geometries, placed by Transform.
        /// </summary>
        public long GeometryId { get; set; }
        public Matrix4x4 Transform { get; set; }
    }
}
