/*
 * Builds a flat list of AcadDocument wrappers from the active drawing and its external references.
 * The constructor opens one transaction, chooses drawing units, builds an xref tree from the host
 * xref graph and walks it depth-first. Each child node is visited once per block reference to it
 * in its parent's model space, carrying that reference's handle and transform. The first document
 * wrapped fixes the model offset passed to every later wrapper. Nodes matching a kept document by
 * tree path id, or by block table and transform, are skipped, and wrappers with no items are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Assemble.Publisher.AutoCAD.Publishing;
using Assemble.Publisher.AutoCAD.Wrappers.CADWorx;
using Assemble.Publisher.Common.Publishing;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers;

/// <summary>
/// Extracts all documents (the host document plus all its xrefs) from an AutoCAD document 
/// and wraps them in AutoCADDocument wrapper objects.
/// </summary>
internal class AutoCADFederatedDocument
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly Database _database;
    private readonly CancellationToken _cancellation;
    private IDrawingUnits _drawingUnits;
    private readonly List<AcadDocument> _acadDocuments = [];
    /// <summary>
    /// NaN means no model offset has been taken yet; AddDocument fills both fields from the first
    /// wrapper it builds.
    /// </summary>
    private double _xOffset = double.NaN;
    private double _yOffset = double.NaN;

    public AutoCADFederatedDocument(Document document, CancellationToken cancellation)
    {
        _database = document.Database;
        _cancellation = cancellation;
        // Loading runs in the constructor, so HasItems and Documents are complete as soon as the
        // object exists.
        LoadDocuments();
    }

    public bool HasItems => _acadDocuments.Any();

    public IEnumerable<AcadDocument> Documents => _acadDocuments;

    #region Xref collection

    private void LoadDocuments()
    {
        // One transaction covers the whole walk; every object read below is opened through it, and
        // it is committed only after all documents are built.
        using var tr = _database.TransactionManager.StartTransaction();

        _drawingUnits = GetDrawingUnits(_database, tr);

        var hostInfo = AcadDocumentInfo.BuildXrefTree(
            _database.GetHostDwgXrefGraph(false).RootNode as XrefGraphNode);

        // The host is not placed by a block reference, so it gets handle zero, and its transform
        // only scales geometry units to feet about the origin.
        hostInfo.DocumentId = new Handle(0);
        hostInfo.Transform = Matrix3d.Scaling(_drawingUnits.GeometryScaleFactorToFeet, new Point3d(0, 0, 0));

        _acadDocuments.Clear();

        CreateDocuments(tr, hostInfo);

        tr.Commit();
    }

    /// <summary>
    /// Prefers the AEC settings units; any exception while building them falls back to the
    /// drawing's insertion units, and the result is logged either way.
    /// </summary>
    private IDrawingUnits GetDrawingUnits(Database database, Transaction tr)
    {
        IDrawingUnits drawingUnits;
        try
        {
            drawingUnits = new AcadSettingsDrawingUnits(_database, tr);
        }
        catch (Exception e)
        {
            Logger.Debug("Failed to load AEC drawing units, using insertion units: " + e.Message);
            drawingUnits = new AcadDrawingUnits(_database);
        }
        Logger.Info($"Drawing Units: L={drawingUnits.Distance} A={drawingUnits.Area} V={drawingUnits.Volume} Geom={drawingUnits.GeometryUnits}");
        return drawingUnits;
    }

    private void CreateDocuments(
        Transaction tr,
        AcadDocumentInfo xrefTreeNode)
    {
        // Don't add the document if it already exists
        if (DocAlreadyExists(xrefTreeNode))
        {
            return;
        }

        // Even when AddDocument keeps nothing because the document has no items, the children
        // below are still walked.
        AddDocument(tr, xrefTreeNode);

        // Add the children by recursively processing the xref tree
        foreach (var child in xrefTreeNode.Children)
        {
            var parentId = GetParentModelSpaceId(tr, child);
            foreach (var xrefInstance in GetXrefInstances(tr, child, parentId))
            {
                // The same child node is reused for each instance, so its id and transform are
                // overwritten before each recursive call; two inserts of one xref give two visits
                // with different handles and transforms.
                child.DocumentId = xrefInstance.Id;
                child.Transform = xrefInstance.Transform;
                CreateDocuments(tr, child);
            }
        }
    }

    private void AddDocument(Transaction tr, AcadDocumentInfo xref)
    {
        var id = new HashedId { HashString = xref.DocumentTreePathId };
        var bw = new AcadBuildingWorks(_database, _drawingUnits);
        var processors = new List<IAcadObjectProcessor>
        {
            new CadWorxAcadObjectProcessor(),
            new BuildingWorksAcadObjectProcessor(bw, _drawingUnits),
        };

        var doc = new AcadDocument(FixAutosaveFilePath(xref.FilePath), xref.DatabaseBlockTableId, _drawingUnits, processors, _xOffset, _yOffset)
        {
            SourceDocumentId = id.Id,
            SourceDocumentIdPath = id.HashString,
            Transform = xref.EffectiveTransform,
            GeometryExtractor = new AcadGeometryExtractor()
        };

        // Only the first document reaching here sets the offset, whether or not it is later kept
        // for having items.
        if (double.IsNaN(_xOffset))
        {
            doc.GetModelOffset();
            _xOffset = doc.xOffset;
            _yOffset = doc.yOffset;
        }

        if (doc.HasItems(tr))
        {
            Logger.Info($"[XREF] Adding doc '{xref.FilePath}' PathId={xref.DocumentTreePathId} Transform={xref.EffectiveTransform}");
            _acadDocuments.Add(doc);
        }
    }

    public string FixAutosaveFilePath(string filePath)
    {
        // Autosave paths ending in sv$, in any case, are swapped for the active document's name
        // when that name has a folder; a bare name gives an empty directory and the autosave path
        // is kept.
        if (filePath.ToLower().EndsWith("sv$"))
        {
            // get the name of the current document
            var curDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (curDoc != null && Path.GetDirectoryName(curDoc.Name) != string.Empty)
            {
                return curDoc.Name;
            }
        }
        return filePath;
    }

    private struct XrefInstance
    {
        public Handle Id { get; set; }
        public Matrix3d Transform { get; set; }
    }

    private static IEnumerable<XrefInstance> GetXrefInstances(Transaction tr, AcadDocumentInfo childXrefTreeNode, ObjectId parentId)
    {
        Logger.Debug($"[XREF] GetXrefInstances: {childXrefTreeNode} Parent={parentId}");
        var xrefInstances = new List<XrefInstance>();
        // Find all the BlockReferences in the parent ModelSpace that reference this child document and get their identifier
        if (tr.GetObject(childXrefTreeNode.BlockTableRecordId, OpenMode.ForRead) is BlockTableRecord blockTableRecord)
        {
            // Direct references only; the owner check then keeps just those placed in the parent's
            // model space, so inserts inside other blocks or layouts are not counted as instances.
            foreach (ObjectId id in blockTableRecord.GetBlockReferenceIds(true, false))
            {
                var blockReference = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (blockReference != null && blockReference.OwnerId == parentId)
                {
                    Logger.Debug($"[XREF] BlockRef: '{blockReference.Name}' Id={blockReference.ObjectId} Owner={blockReference.OwnerId}");
                    xrefInstances.Add(new XrefInstance
                    {
                        Id = blockReference.Handle,
                        Transform = blockReference.BlockTransform
                    });
                }
            }
        }
        return xrefInstances;
    }

    private static ObjectId GetParentModelSpaceId(Transaction tr, AcadDocumentInfo xrefTreeNode)
    {
        // The cast throws if the parent's id does not open as a block table.
        var parentTable = (BlockTable)tr.GetObject(xrefTreeNode.Parent.DatabaseBlockTableId, OpenMode.ForRead);
        var parentId = parentTable[BlockTableRecord.ModelSpace];
        Logger.Debug($"[XREF] Parent ModelSpace Id = {parentId}");
        return parentId;
    }

    private bool DocAlreadyExists(AcadDocumentInfo xref)
    {
        Logger.Info($"[XREF] Checking exists for '{xref.FilePath}' PathId={xref.DocumentTreePathId} Transform={xref.EffectiveTransform}");
        // First rule: a kept document already has this tree path id.
        var existingDup = _acadDocuments.FirstOrDefault(doc => doc.SourceDocumentIdPath == xref.DocumentTreePathId);
        if (existingDup != null)
        {
            Logger.Warn("[XREF] Skipping document '" + xref.FilePath + "' with same source ID as '" + existingDup.FileName + "': " );
            return true;
        }
        // Second rule: same database block table and an effective transform equal within the
        // global tolerance. Only kept documents are compared, so one dropped for having no items
        // never blocks a later node.
        existingDup = _acadDocuments.FirstOrDefault(doc => doc.DatabaseBlockTableId.Equals(xref.DatabaseBlockTableId)
                                                && doc.Transform.IsEqualTo(xref.EffectiveTransform, Tolerance.Global));
        if (existingDup != null)
        {
            Logger.Info("[XREF] Skipping document '" + xref.FilePath + "' already at same location");
            return true;
        }
        return false;
    }

    #endregion
}
