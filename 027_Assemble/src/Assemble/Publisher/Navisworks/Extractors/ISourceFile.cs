/*
 * Describes a loaded Navisworks model as the publisher sees it. It holds format flags, strings to
 * ignore, the file's identity and datasource, and the model's root node. It also exposes the
 * drawing transform, X/Y/Z offsets, a geometry extractor and the model's categories.
 * NavisworksDocument reads FileName, SourceDocumentId, Datasource and DrawingTransform from it,
 * and calls GetCategories.
 */
using Assemble.Public.Data.Geometry;
using Assemble.Public.Data.Projects;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public interface ISourceFile
    {
        bool forceOffset { get; set; }
        bool isDwg { get; set; }
        bool isRevit { get; set; }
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

        ModelItem RootNode { get; }
        Matrix3D DrawingTransform { get; }
        IGeometryExtractor GeometryExtractor { get; }

        /// <summary>
        /// NavisworksDocument calls this once and caches the result, so it only needs to return
        /// every category at that point.
        /// </summary>
        IEnumerable<ICategory> GetCategories();

        double OffsetX { get; }
        double OffsetY { get; }
        double OffsetZ { get; }
    }
}
