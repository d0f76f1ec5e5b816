/*
 * Describes an opened source model: flags for its origin format, the root ModelItem, a geometry
 * extractor, the drawing transform, the offsets and the category list. NavisworksDocument reads
 * the file name, id, datasource, drawing transform and categories from it.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Datasource = Assemble.Public.Data.Projects.Datasource;

namespace Assemble.Publisher.Navisworks.Extractors {
  public interface ISourceFile {
    bool forceOffset { get; set; }
    bool isAveva { get; set; }
    bool isDwg { get; set; }
    bool isRevit { get; set; }
    bool isRevitIFCv1 { get; set; }
    bool isRevitIFCv2 { get; set; }
    bool isRevitIFCv3 { get; set; }
    bool isIFC { get; set; }
    bool isRhino { get; set; }
    bool isPDS { get; set; }
    string[] IgnoreStrings { get; set; }
    string FileName { get; }
    string Name { get; }
    Datasource Datasource { get; set; }
    long SourceDocumentId { get; }
    IGeometryExtractor GeometryExtractor { get; }
    ModelItem RootNode { get; }
    Matrix3D DrawingTransform { get; }

    /// <summary>
    /// NavisworksDocument calls this once and caches the result.
    /// </summary>
    IEnumerable<ICategory> GetCategories();
    double OffsetX { get; }
    double OffsetY { get; }
    double OffsetZ { get; }
  }
}
