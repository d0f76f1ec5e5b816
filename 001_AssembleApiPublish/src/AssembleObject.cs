/*
 * A plain mutable record for one published element: its identity, category and family names, an
 * optional shared type, its properties, and a GeometryId plus Transform that place a mesh from the
 * owning document.
 */
using Assemble.Public.Publish;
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
        public IAssembleType Type { get; set; }
        public IEnumerable<IAssembleProperty> Properties { get; set; }
        /// <summary>
        /// 0 means no geometry; GetCategories sends such objects without a geometry instance.
        /// </summary>
        public long GeometryId { get; set; }
        public Matrix4x4 Transform { get; set; }
    }
}
