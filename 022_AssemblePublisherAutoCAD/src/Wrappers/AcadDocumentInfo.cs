/*
 * Models the external-reference graph of a drawing as a tree of document records, each holding a
 * file path, block ids, a handle and a local transform. BuildXrefTree walks the graph's outgoing
 * edges from the root and skips nodes without a database; AddChild links each record to its
 * parent. Path ids and effective transforms are derived on each read by walking up the Parent
 * chain. All flattens the tree parent-first.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    internal class AcadDocumentInfo
    {
        private readonly List<AcadDocumentInfo> _children;

        public AcadDocumentInfo()
        {
            _children = new List<AcadDocumentInfo>();
        }

        /// <summary>
        /// DocumentId and Transform are not filled in here, so callers must set them before
        /// DocumentTreePathId or EffectiveTransform is read.
        /// </summary>
        public AcadDocumentInfo(XrefGraphNode xref): this()
        {
            FilePath = xref.Database.Filename;
            BlockTableRecordId = xref.BlockTableRecordId;
            DatabaseBlockTableId = xref.Database.BlockTableId;
        }

        public string FilePath { get; set; }

        public ObjectId BlockTableRecordId { get; set; }

        public ObjectId DatabaseBlockTableId { get; set; }

        public Handle DocumentId { get; set; }

        /// <summary>
        /// Joins the handle values of the ancestors and this record with '|', root first. For
        /// example, root 26 with child 43 gives "26|43".
        /// </summary>
        public string DocumentTreePathId
        {
            get
            {
                if (Parent != null)
                {
                    return Parent.DocumentTreePathId + "|" + DocumentId.Value;
                }

                return DocumentId.Value.ToString();
            }
        }

        public Matrix3d Transform { get; set; }

        /// <summary>
        /// The parent's effective transform post-multiplied by this record's own transform,
        /// composed recursively down from the root.
        /// </summary>
        public Matrix3d EffectiveTransform
        {
            get
            {
                if (Parent != null)
                {
                    return Parent.EffectiveTransform.PostMultiplyBy(Transform);
                }

                return Transform;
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
            return
                $"P='{FilePath}' BR={BlockTableRecordId} DB={DatabaseBlockTableId} DocId={DocumentId} DocPathId={DocumentTreePathId}";
        }

        /// <summary>
        /// Counts the node plus all descendants reached as XrefGraphNodes, including those whose
        /// Database is null, which BuildXrefTree leaves out.
        /// </summary>
        public static int GetDocumentCount(XrefGraphNode node)
        {
            var count = 1;

            for (var i = 0; i < node.NumOut; i++)
            {
                var child = node.Out(i) as XrefGraphNode;
                if (child != null)
                {
                    count += GetDocumentCount(child);
                }
            }

            return count;
        }

        public static AcadDocumentInfo BuildXrefTree(XrefGraphNode rootXref)
        {
            var parent = new AcadDocumentInfo(rootXref);

            AddXrefChildren(rootXref, parent);

            return parent;
        }

        private static void AddXrefChildren(XrefGraphNode currentXref, AcadDocumentInfo currentDocInfo)
        {
            for (var i = 0; i < currentXref.NumOut; i++)
            {
                var child = currentXref.Out(i) as XrefGraphNode;
                if (child != null && child.Database != null)
                {
                    var docInfo = new AcadDocumentInfo(child);
                    currentDocInfo.AddChild(docInfo);
                    AddXrefChildren(child, docInfo);
                }
            }
        }

        public IEnumerable<AcadDocumentInfo> All()
        {
            return BuildList(new List<AcadDocumentInfo>());
        }

        /// <summary>
        /// Preorder: each record is added before its children, and children keep the order in which
        /// they were added.
        /// </summary>
        private List<AcadDocumentInfo> BuildList(List<AcadDocumentInfo> all)
        {
            all.Add(this);

            foreach (var child in Children)
            {
                child.BuildList(all);
            }

            return all;
        }
    }
}
