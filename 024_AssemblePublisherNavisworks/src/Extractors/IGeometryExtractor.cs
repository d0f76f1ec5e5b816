using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Assemble.Public.Data.Geometry;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;

namespace Assemble.Publisher.Navisworks.Extractors {
  /// <summary>
  /// Extracts geometry from Navisworks model items.
  /// </summary>
  public interface IGeometryExtractor {
    /// <summary>
    /// Reports whether this extractor can share geometry between instances.
    /// </summary>
    bool CanInstance { get; }
    Matrix3D DrawingTransform { get; set; }
    bool IgnoreElementTransform { get; set; }

    /// <summary>
    /// The returned dictionary is keyed by int. The effect of clear depends on the implementation.
    /// </summary>
    Dictionary<int, GeometryTransforms> GetImplicitGeometry(ModelItem modelItem, bool clear);
    /// <summary>
    /// Extracts geometry from ModelItems.
    /// </summary>
    /// <param name="geometryItems">ModelItems to extract geometry from</param>
    /// <param name="geometryTransform">Transform to apply to vertices</param>
    /// <param name="offsetApplied">Whether the offset has already been applied</param>
    /// <param name="offsetX">X offset to apply</param>
    /// <param name="offsetY">Y offset to apply</param>
    /// <param name="offsetZ">Z offset to apply</param>
    /// <param name="ignoreElementTransform">If true, ignore element transform</param>
    /// <param name="quality">Geometry quality</param>
    /// <param name="filter">Optional filter to exclude certain elements</param>
    Mesh GetGeometry(IEnumerable<ModelItem> geometryItems, Matrix3D geometryTransform, bool offsetApplied, double offsetX, double offsetY, double offsetZ, bool ignoreElementTransform = false, float quality = 1.0f, IModelItemFilter filter = null);
    /// <summary>
    /// Returns the mesh for a single fragment of one item, selected by index.
    /// </summary>
    Mesh GetFragmentGeometry(ModelItem geometryItem, int index);
    
    // Performance metrics
    int CountCaptureObjects { get; }
    /// <summary>
    /// Counters gathered across extraction calls, used for performance reporting. The time totals
    /// are in milliseconds.
    /// </summary>
    int CountCaptureErrors { get; }
    int TotalTriangles { get; }
    long TotalCaptureTimeMs { get; }
    int CountEliminationObjects { get; }
    /// <summary>
    /// Triangle totals for the elimination pass are kept separately from the capture totals.
    /// </summary>
    int TotalTrianglesEliminated { get; }
    long TotalEliminationTimeMs { get; }
  }

  /// <summary>
  /// Filter interface for excluding ModelItems from geometry extraction.
  /// Returns true to include the element, false to exclude.
  /// </summary>
  public interface IModelItemFilter {
    /// <summary>
    /// Returning false leaves the item out of the extracted mesh.
    /// </summary>
    bool Accept(ModelItem modelItem);
  }
}
