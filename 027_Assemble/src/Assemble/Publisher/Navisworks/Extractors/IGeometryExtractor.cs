/*
 * Defines what a geometry extractor offers. It merges a set of Navisworks ModelItems into one Mesh
 * under a given transform and X/Y/Z offsets, by default at quality 1 with no element-transform
 * skip and no item filter. It also keeps running counts and timings for capture and for triangle
 * elimination.
 */
using Assemble.Public.Data.Geometry;
using Autodesk.Navisworks.Api;
using System.Collections.Generic;
using System.Numerics;
using System.Windows.Media.Media3D;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public interface IGeometryExtractor
    {
        bool CanInstance { get; }
        Matrix3D DrawingTransform { get; set; }
        bool IgnoreElementTransform { get; set; }

        /// <summary>
        /// When a filter is passed, its Accept result decides which of the given items are
        /// included.
        /// </summary>
        Mesh GetGeometry(IEnumerable<ModelItem> geometryItems, Matrix3D geometryTransform, bool offsetApplied,
            double offsetX, double offsetY, double offsetZ,
            bool ignoreElementTransform = false, float quality = 1f, IModelItemFilter filter = null);


        /// <summary>
        /// The capture counters and the elimination counters are separate groups, so totals from
        /// the two stages are not combined.
        /// </summary>
        int CountCaptureObjects { get; }
        int CountCaptureErrors { get; }
        int TotalTriangles { get; }
        long TotalCaptureTimeMs { get; }

        int CountEliminationObjects { get; }
        int TotalTrianglesEliminated { get; }
        long TotalEliminationTimeMs { get; }
    }
}
