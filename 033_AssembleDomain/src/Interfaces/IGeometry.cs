/*
 * Describes a geometry by its Vector3 vertices, faces, extents, counts, a float transform list and
 * a nullable symbol id. It can report its byte size and convert itself to binary.
 */
using Assemble.Domain.Entities.Visualization;
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Domain.Interfaces
{
    public interface IGeometry : IBinaryConvertable, IReportsByteSize
    {
        Vector3[] Vertices { get; }
        List<IFace> Faces { get; }
        Extents Extents { get; }

        [System.Obsolete]
        Material Material { get; }
        int VertexCount { get; }
        int IndexCount { get; }
        List<float> Transform { get; }
        long? SymbolId { get; }
        /// <summary>
        /// Id is the only settable member.
        /// </summary>
        long Id { get; set; }
    }
}
