/*
 * Turns the active drawing's xref graph into a flat list of AcadDocument wrappers, each placed
 * with the transform of one xref instance. The constructor loads everything at once inside a
 * single transaction. It resolves drawing units, scales the xref tree's root to feet, and then
 * walks the tree depth first. Each block reference to a child xref in its parent's ModelSpace
 * produces a separate visit. A visit is skipped when its path id, or its block table plus
 * transform, has already been added. The model offset computed by the first document built is
 * passed on to every later one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Assemble.Publisher.AutoCAD.Publishing;
using Assemble.Publisher.AutoCAD.Wrappers.CADWorx;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// A virtual document in AutoCAD that provides a view over all xrefs that were used to assemble the current environment
    /// </summary>
    /// <remarks>
    /// Handles identification and layout of xrefs from a file
    /// </remarks>
    internal class AutoCADFederatedDocument
    {
        /// <summary>
        /// Database of the document given to the constructor; every transaction in this class
        /// starts from it.
        /// </summary>
        private readonly Database _database;
        private readonly List<AcadDocument> _acadDocuments = new List<AcadDocument>();
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// NaN means the offset has not been computed yet; AddDocument fills both fields from the
        /// first AcadDocument it builds, and later documents receive those values.
        /// </summary>
        private double _xOffset = double.NaN;
        private double _yOffset = double.NaN;

        public AutoCADFederatedDocument(Document document, CancellationToken cancellation)
        {
            _database = document.Database;
            _cancellation = cancellation;
            // Loading runs once here, so HasItems and Documents reflect the drawing as it was at
            // construction.
            LoadDocuments();
        }

        public bool HasItems => _acadDocuments.Any();
        public IEnumerable<AcadDocument> Documents => _acadDocuments;

        private void LoadDocuments()
        {
            using (var tr = _database.TransactionManager.StartTransaction())
            {
                // Must be assigned before CreateDocuments, because AddDocument passes
                // _drawingUnits to every wrapper and processor it creates.
                _drawingUnits = GetDrawingUnits(_database, tr);
                var xrefTreeNode =
                    AcadDocumentInfo.BuildXrefTree(_database.GetHostDwgXrefGraph(false).RootNode as XrefGraphNode);
                xrefTreeNode.DocumentId = new Handle(0L);
                // Uniform scaling about the origin; for example, a factor of 1/12 maps a point at
                // (24,0,0) to (2,0,0).
                xrefTreeNode.Transform =
                    Matrix3d.Scaling(_drawingUnits.GeometryScaleFactorToFeet, new Point3d(0.0, 0.0, 0.0));

                _acadDocuments.Clear();
                CreateDocuments(tr, xrefTreeNode);
                tr.Commit();
            }
        }

        private IDrawingUnits GetDrawingUnits(Database database, Transaction tr)
        {
            IDrawingUnits drawingUnits;
            try
            {
                // Any exception from the settings-based units falls back to units read directly
                // from the database.
                drawingUnits = new AcadSettingsDrawingUnits(_database, tr);
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to load AEC drawing units, using insertion units: " + ex.Message);
                drawingUnits = new AcadDrawingUnits(_database);
            }

            Logger.Info(
                $"Drawing Units: L={drawingUnits.Distance} A={drawingUnits.Area} V={drawingUnits.Volume} Geom={drawingUnits.GeometryUnits}");
            return drawingUnits;
        }

        private void CreateDocuments(Transaction tr, AcadDocumentInfo xrefTreeNode)
        {
            // Returning here also skips the node's children, so a repeated subtree is not walked
            // again.
            if (DocAlreadyExists(xrefTreeNode))
            {
                return;
            }

            AddDocument(tr, xrefTreeNode);
            foreach (var childXrefTreeNode in xrefTreeNode.Children)
            {
                var parentId = GetParentModelSpaceId(tr, childXrefTreeNode);

                // Handle multiple instances of the same xref: fan the doc out
                // across every BTR reference owned by this parent's ModelSpace.
                foreach (var xrefInstance in GetXrefInstances(tr, childXrefTreeNode, parentId))
                {
                    // The same child node object is overwritten for each instance before
                    // recursing, so each call sees only the current instance's handle and
                    // transform; DocAlreadyExists then tells instances apart by path id or
                    // transform.
                    childXrefTreeNode.DocumentId = xrefInstance.Id;
                    childXrefTreeNode.Transform = xrefInstance.Transform;
                    CreateDocuments(tr, childXrefTreeNode);
                }
            }
        }

        private void AddDocument(Transaction tr, AcadDocumentInfo xref)
        {
            // The tree path string is hashed, and its Id becomes SourceDocumentId while the raw
            // string is kept for duplicate checks.
            var id = new HashedId { HashString = xref.DocumentTreePathId };

            var buildingWorks = new AcadBuildingWorks(this._database, this._drawingUnits);
            // Each document gets its own processor list and AcadBuildingWorks, all sharing the one
            // database and units object.
            var acadObjProcessors = new List<IAcadObjectProcessor> { new CadWorxAcadObjectProcessor(), new BuildingWorksAcadObjectProcessor(buildingWorks, this._drawingUnits) };
            var acadDocument = new AcadDocument(FixAutosaveFilePath(xref.FilePath), xref.DatabaseBlockTableId,
                this._drawingUnits, acadObjProcessors, this._xOffset, this._yOffset)
            {
                SourceDocumentId = id.Id,
                SourceDocumentIdPath = id.HashString,
                Transform = xref.EffectiveTransform,
                GeometryExtractor = new AcadGeometryExtractor()
            };
            // Only the first document built gets here, while the offset fields are still NaN; it
            // computes its own model offset and stores it for all later documents.
            if (double.IsNaN(this._xOffset))
            {
                acadDocument.GetModelOffset();
                this._xOffset = acadDocument.xOffset;
                this._yOffset = acadDocument.yOffset;
            }

            // A document without items is not stored, so DocAlreadyExists cannot match it later;
            // CreateDocuments still visits its children.
            if (acadDocument.HasItems(tr))
            {
                Logger.Info($"[XREF] Adding doc '{xref.FilePath}' PathId={xref.DocumentTreePathId} Transform={xref.EffectiveTransform}");
                _acadDocuments.Add(acadDocument);
            }
        }

        public string FixAutosaveFilePath(string filePath)
        {
            // Compared in lower case, so any ".sv$" path, whatever its case, is replaced by the
            // active document's name, but only when that name has a directory part.
            if(filePath.ToLower().EndsWith("sv$"))
            {
                var currentDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if(currentDocument != null && Path.GetDirectoryName(currentDocument.Name) != String.Empty)
                {
                    return currentDocument.Name;
                }
            }
            return filePath;
        }

        /// <summary>
        /// Returns every reference in the parent's ModelSpace that points at <paramref name="childXrefTreeNode"/>'s
        /// definition. Using each reference's own transform preserves multiple instances of the same xref at
        /// different placements.
        /// </summary>
        private static IEnumerable<XrefInstance> GetXrefInstances(Transaction tr, AcadDocumentInfo childXrefTreeNode,
            ObjectId parentId)
        {
            Logger.Debug($"[XREF] GetXrefInstances: {childXrefTreeNode} Parent={parentId}");
            var instances = new List<XrefInstance>();
            if (tr.GetObject(childXrefTreeNode.BlockTableRecordId, OpenMode.ForRead) is BlockTableRecord btr)
            {
                // Asks only for direct references to this block definition.
                foreach (ObjectId refId in btr.GetBlockReferenceIds(true, false))
                {
                    // The owner check keeps only references placed in the parent's ModelSpace,
                    // dropping those in layouts or other blocks.
                    if (tr.GetObject(refId, OpenMode.ForRead) is BlockReference br && br.OwnerId == parentId)
                    {
                        Logger.Debug($"[XREF] BlockRef: '{br.Name}' Id={br.ObjectId} Owner={br.OwnerId}");
                        instances.Add(new XrefInstance { Id = br.Handle, Transform = br.BlockTransform });
                    }
                }
            }

            return instances;
        }

        private struct XrefInstance
        {
            public Handle Id { get; set; }
            public Matrix3d Transform { get; set; }
        }

        private static ObjectId GetParentModelSpaceId(Transaction tr, AcadDocumentInfo xrefTreeNode)
        {
            // Needs a non-null Parent; only child nodes are passed in, never the root.
            var parentBlockTable = (BlockTable)tr.GetObject(xrefTreeNode.Parent.DatabaseBlockTableId, OpenMode.ForRead);
            ObjectId parentId = parentBlockTable[BlockTableRecord.ModelSpace];
            Logger.Debug($"[XREF] Parent ModelSpace Id = {parentId}");
            return parentId;
        }

        private bool DocAlreadyExists(AcadDocumentInfo xref)
        {
            Logger.Info($"[XREF] Checking exists for '{xref.FilePath}' PathId={xref.DocumentTreePathId} Transform={xref.EffectiveTransform}");
            var existing = _acadDocuments.FirstOrDefault(doc => doc.SourceDocumentIdPath == xref.DocumentTreePathId);
            if (existing != null)
            {
                Logger.Warn($"[XREF] Skipping document '{xref.FilePath}' with same source ID as '{existing.FileName}': ");
                return true;
            }
            // Second check: same block table and a transform equal within the global tolerance,
            // which catches the same xref reached at an identical placement by another path.
            existing = _acadDocuments.FirstOrDefault(doc =>
                doc.DatabaseBlockTableId.Equals(xref.DatabaseBlockTableId) &&
                doc.Transform.IsEqualTo(xref.EffectiveTransform, Tolerance.Global));
            if (existing != null)
            {
                Logger.Info($"[XREF] Skipping document '{xref.FilePath}' already at same location");
                return true;
            }

            return false;
        }

        private IDrawingUnits _drawingUnits;

        /// <summary>
        /// Logger for AutoCADFederatedDocument
        /// </summary>
        private static Logger Logger { get; } = LogManager.GetCurrentClassLogger();
    }
}
