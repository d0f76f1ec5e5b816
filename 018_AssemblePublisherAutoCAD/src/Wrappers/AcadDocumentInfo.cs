/*
 * Mirrors AutoCAD's xref graph as a tree of document nodes, each holding a file path, block table
 * identifiers and a local transform. Each node can report its root-to-node path id and its
 * accumulated transform. BuildXrefTree walks the graph recursively from the root node, and All
 * flattens the tree depth-first with the root first.
 */
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    internal class AcadDocumentInfo
    {
        private readonly List<AcadDocumentInfo> _children = new List<AcadDocumentInfo>();

        public AcadDocumentInfo()
        {
        }

        public AcadDocumentInfo(XrefGraphNode xref)
        {
            // DocumentId and Transform are not set from the xref node; the caller assigns them.
            FilePath = xref.Database.Filename;
            BlockTableRecordId = xref.BlockTableRecordId;
            DatabaseBlockTableId = xref.Database.BlockTableId;
        }

        public string FilePath { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public ObjectId DatabaseBlockTableId { get; set; }
        public Handle DocumentId { get; set; }
        public string DocumentTreePathId
        {
            get
            {
                // Handle values are joined from the root down with "|", in decimal. A root with
                // handle value 5 and a child with 12 gives "5|12".
                if(Parent != null)
                {
                    return Parent.DocumentTreePathId + "|" + DocumentId.Value.ToString();
                }

                return DocumentId.Value.ToString();
            }
        }

        /// <summary>
        /// Transform of the curernt Document Block Reference.
        /// </summary>
        public Matrix3d Transform { get; set; }

        /// <summary>
        /// Accumulated transform from root Document to this one.
        /// It is the full transform from the model space of the root document to
        /// THIS document (model space or paper space).
        /// </summary>
        public Matrix3d EffectiveTransform
        {
            get
            {
                if(Parent != null)
                {
                    // Recursion composes the transforms from the root down. Each level
                    // post-multiplies its parent's accumulated matrix by its own Transform, and
                    // the root returns its Transform unchanged.
                    return Parent.EffectiveTransform.PostMultiplyBy(Transform);
                }
                else
                {
                    return Transform;
                }
            }
        }

        public void AddChild(AcadDocumentInfo child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        public IEnumerable<AcadDocumentInfo> Children => _children;
        public AcadDocumentInfo Parent { get; private set; }

        public override string ToString()
        {
            return $"P='{FilePath}' BR={BlockTableRecordId} DB={DatabaseBlockTableId} DocId={DocumentId} DocPathId={DocumentTreePathId}";
        }

        public static int GetDocumentCount(XrefGraphNode node)
        {
            // Counts this node plus every node reachable through out-links. A node reached along
            // two paths is counted once per path.
            var result = 1;
            var numOut = node.NumOut;

            for(var i = 0; i < numOut; i++)
            {
                var nextNode = node.Out(i) as XrefGraphNode;
                if(nextNode != null)
                    result += GetDocumentCount(nextNode);
            }

            return result;
        }

        public static AcadDocumentInfo BuildXrefTree(XrefGraphNode rootXref)
        {
            var root = new AcadDocumentInfo(rootXref);

            AddXrefChildren(rootXref, root);

            return root;
        }

        private static void AddXrefChildren(XrefGraphNode currentXref, AcadDocumentInfo currentDocInfo)
        {
            var numOut = currentXref.NumOut;

            for(var outIndex = 0; outIndex < numOut; outIndex++)
            {
                var outNode = currentXref.Out(outIndex) as XrefGraphNode;

                // Out-nodes that are not XrefGraphNode instances, or that have no loaded database,
                // are skipped along with their subtrees.
                if(outNode != null && outNode.Database != null)
                {
                    var outInfo = new AcadDocumentInfo(outNode);
                    currentDocInfo.AddChild(outInfo);

                    AddXrefChildren(outNode, outInfo);
                }
            }
        }

        public IEnumerable<AcadDocumentInfo> All()
        {
            return BuildList(new List<AcadDocumentInfo>());
        }

        private List<AcadDocumentInfo> BuildList(List<AcadDocumentInfo> all)
        {
            // Pre-order: each node is added before its children, in the order they were attached.
            all.Add(this);
            foreach(var child in Children)
            {
                child.BuildList(all);
            }

            return all;
        }
    }
}
