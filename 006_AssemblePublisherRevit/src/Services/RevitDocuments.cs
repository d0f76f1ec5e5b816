/*
 * Collects the host Revit document and each loaded linked document that is also open in the same
 * application into a list of IDocument wrappers for publishing. The host comes first, with an
 * identity transform and source id 0. Each link follows with its link instance's total transform,
 * element id and unique id. All wrappers share the host's active view, the host's project position
 * at the origin, and one category-name predicate that drops line-like, DWG and tag categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Revit.Wrappers;
using Assemble.Wcf.Contracts.Interfaces;
using NLog;

namespace Assemble.Publisher.Revit.Services
{
    public static class RevitDocuments
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static IList<IDocument> GetAllDocuments(Document hostDocument, RevitSheetsSelection sheetsSelection)
        {
            // Entries are compared against lowercased category names, so they must stay lowercase
            // to match.
            CategoryNameFilter filter = new CategoryNameFilter("lines", "plan region", "match lines", "matchline",
                "callout heads");

            // Computed once from the host's active project location and handed to every wrapper,
            // the linked ones included.
            ProjectPosition basePoint = hostDocument.ActiveProjectLocation.get_ProjectPosition(XYZ.Zero);

            List<IDocument> documents = new List<IDocument>
                         {
                             new RevitDocument(hostDocument, hostDocument.ActiveView, filter.Predicate, Transform.Identity, basePoint)
                                 {
                                     SourceDocumentId = 0,
                                     RevitSheetsSelection = sheetsSelection
                                 }
                         };

            IList<Element> links = new FilteredElementCollector(hostDocument).OfCategory(BuiltInCategory.OST_RvtLinks)
                                    .OfClass(typeof(RevitLinkInstance))
                                    .ToElements();

            // use this to locate linked documents
            Dictionary<string, Document> allDocuments = hostDocument.Application.Documents.OfType<Document>()
                .ToDictionary(d => Path.GetFileName(d.PathName), d => d);

            // Only loaded link instances are considered. Each is paired with an open document
            // through the dictionary built above, whose keys come from Path.GetFileName;
            // ToDictionary throws if two open documents share a file name.
            foreach (RevitLinkInstance link in links.OfType<RevitLinkInstance>())
            {
                if (RevitLinkType.IsLoaded(hostDocument, link.GetTypeId()))
                {
                    string displayName = link.Name;

                    // Keeps the text before the first colon, so a link named "Site.rvt : 1 :
                    // Shared" yields "Site.rvt", which must equal an open document's file name.
                    string name = displayName.Split(':')[0].Trim();

                    // Links whose document is not open in this application are skipped without
                    // logging.
                    if (allDocuments.ContainsKey(name) == false)
                    {
                        continue;
                    }

                    Document doc = allDocuments[name];
                    if (doc != null)
                    {
                        documents.Add(new RevitDocument(doc, hostDocument.ActiveView, filter.Predicate, link.GetTotalTransform(), basePoint)
                            {
                                SourceDocumentId = link.Id.IntegerValue,
                                SourceDocumentUniqueId = link.UniqueId
                            });
                    }
                    else
                    {
                        Logger.Debug("Could not locate document corresponding to RevitLinkInstance.  Link instance name = {0}, scrubbed name = {1}", string.Format(link.Name, name));
                    }
                }
            }

            return documents;
        }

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
                // Besides exact matches with the skip list, any name containing ".dwg" or "tags"
                // is rejected, so "Door Tags" fails through "tags".
                name = name.ToLowerInvariant();

                return !_namesToSkip.Contains(name) && !name.Contains(".dwg") && !name.Contains("tags");
            }
        }
    }
}
