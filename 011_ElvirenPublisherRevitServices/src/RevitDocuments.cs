/*
 * Builds the list of documents to publish from an open Revit model: the host document first, then
 * the document behind each loaded Revit link instance. All entries share the host's active view,
 * one category-name predicate and the project position taken at the origin of the active project
 * location. Each link also carries its own instance transform, so its geometry lines up with the
 * host.
 */
using System.Collections.Generic;
using System.Linq;
using Elviren.Publisher.Revit.Wrappers;
using Elviren.Wcf.Contracts.Interfaces;
using Autodesk.Revit.DB;
using NLog;

namespace Elviren.Publisher.Revit.Services
{
    public static class RevitDocuments
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Decides which category names are kept. Names are lowercased before the exact-match
        /// check, so skip entries only take effect when given in lowercase; for example "Callout
        /// Heads" becomes "callout heads" and is dropped, and "Door Tags" is dropped by the "tags"
        /// substring rule.
        /// </summary>
        private sealed class CategoryNameFilter
        {
            private readonly List<string> _namesToSkip = new List<string>();

            public CategoryNameFilter(params string[] namesToSkip)
            {
                if (namesToSkip != null)
                {
                    _namesToSkip.AddRange(namesToSkip);
                }
            }

            public bool Predicate(string name)
            {
                // The name must not be null, since it is lowercased before any check.
                name = name.ToLowerInvariant();
                return !_namesToSkip.Contains(name) && !name.Contains(".dwg") && !name.Contains("tags");
            }
        }

        public static IList<IDocument> GetAllDocuments(Document hostDocument, RevitSheetsSelection sheetsSelection)
        {
            var categoryFilter = new CategoryNameFilter(
                "lines",
                "plan region",
                "match lines",
                "matchline",
                "callout heads");

            var projectPosition = hostDocument.ActiveProjectLocation.get_ProjectPosition(XYZ.Zero);
            var documents = new List<IDocument>
                                {
                                    new RevitDocument(hostDocument, hostDocument.ActiveView, categoryFilter.Predicate, Transform.Identity, projectPosition)
                                        {
                                            SourceDocumentId = 0, RevitSheetsSelection = sheetsSelection
                                        }
                                };

            // Only links whose type is loaded are kept, because an unloaded link has no document
            // to read. Each link's element id becomes its SourceDocumentId, leaving 0 to mark the
            // host, and only the host entry carries the sheet selection.
            var linkInstances = new FilteredElementCollector(hostDocument).OfCategory(BuiltInCategory.OST_RvtLinks).OfClass(typeof(RevitLinkInstance)).ToElements();

            documents.AddRange(linkInstances.OfType<RevitLinkInstance>()
                .Where(linkInstance => RevitLinkType.IsLoaded(hostDocument, linkInstance.GetTypeId()))
                .Select(linkInstance => new
                                            {
                                                linkInstance,
                                                linkedDoc = linkInstance.GetLinkDocument()
                                            })
                .Select(c => new { c, transform = c.linkInstance.GetTransform() })
                .Select(
                    c => new RevitDocument(
                           c.c.linkedDoc,
                           hostDocument.ActiveView,
                           categoryFilter.Predicate,
                           c.transform,
                           projectPosition)
                             {
                                 SourceDocumentId = c.c.linkInstance.Id.IntegerValue
                             }));
            return documents;
        }
    }
}
