/*
 * Builds the list of documents a publish run walks: the host Revit document first, then each
 * loaded linked model. All entries share one category-name filter, the host's active view and one
 * project position read from the host. Linked entries differ from the host only in their link
 * transform and source id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Revit.Wrappers;
using Autodesk.Revit.DB;
using NLog;

namespace Assemble.Publisher.Revit.Services
{
    public static class RevitDocuments
    {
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

            /// <summary>
            /// Lowercases the name, then rejects it when it exactly matches a skip name or contains
            /// ".dwg" or "tags". For example "Door Tags" becomes "door tags" and is rejected, while
            /// "Walls" passes. Skip names are compared as stored, so only lowercase entries can
            /// ever match.
            /// </summary>
            public bool Predicate(string name)
            {
                name = name.ToLowerInvariant();
                return !_namesToSkip.Contains(name) && !name.Contains(".dwg") && !name.Contains("tags");
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static IList<IDocument> GetAllDocuments(Document hostDocument, RevitSheetsSelection sheetsSelection)
        {
            var categoryFilter = new CategoryNameFilter("lines", "plan region", "match lines", "matchline", "callout heads");
            // Zero position with no rotation, kept when the host's active project location cannot
            // be read; the catch below logs the failure and carries on.
            var projectPosition = new ProjectPosition(0, 0, 0, 0);

            try
            {
                projectPosition = hostDocument.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Unable to get project position.  Defaulting to (0,0,0) with rotation of 0.");
            }

            var allDocuments = new List<IDocument>
            {
                new RevitDocument(hostDocument, hostDocument.ActiveView, categoryFilter.Predicate, Transform.Identity, projectPosition)
                {
                    // The host gets id 0 and the identity transform, while linked entries take
                    // their link instance's element id and that instance's transform.
                    SourceDocumentId = 0,
                    RevitSheetsSelection = sheetsSelection,
                }
            };

            var linkedDocuments = new FilteredElementCollector(hostDocument)
                .OfCategory(BuiltInCategory.OST_RvtLinks)
                .OfClass(typeof(RevitLinkInstance))
                .ToElements();

            allDocuments.AddRange(linkedDocuments.OfType<RevitLinkInstance>()
                .Where(linkInstance => RevitLinkType.IsLoaded(hostDocument, linkInstance.GetTypeId()))
                .Select(linkInstance => new { linkInstance, linkedDoc = linkInstance.GetLinkDocument() })
                .Select(c => new { c.linkInstance, c.linkedDoc, transform = c.linkInstance.GetTransform() })
                .Select(c => new RevitDocument(c.linkedDoc, hostDocument.ActiveView, categoryFilter.Predicate, c.transform, projectPosition)
                {
                    SourceDocumentId = c.linkInstance.Id.IntegerValue
                }));

            return allDocuments;
        }
    }
}
