/*
 * Exports the document's printable sheets to DWFX files and exposes each file as an attachment of
 * a category that has no objects. The Attachments iterator picks sheets from the sheet selection
 * and splits them into batches. Each batch is exported into its own temporary directory inside a
 * named transaction, one RevitSheetsAttachment is yielded per .dwfx file found there, and then the
 * directory is deleted. Batch size, file naming and view merging all depend on
 * Application.AccelerateDwfxExport. The work runs batch by batch as the caller enumerates, and a
 * failed export ends the enumeration with an exception that names the sheets of that batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.Revit.DB;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models.Publish;
using NLog;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitAttachmentCategory : ICategory, IConfigurable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ApplicationCategory _category;
        private readonly Document _document;

        /// <summary>
        /// Keeps the document used for sheet lookup and export, and the category that supplies Id
        /// and Name.
        /// </summary>
        public RevitAttachmentCategory(Document document, ApplicationCategory category, View originalView)
        {
            _document = document;
            _category = category;
        }

        /// <summary>
        /// When this is null or set to the all-sheets set, every printable sheet in the document is
        /// exported; otherwise only the sheets of the chosen sheet set are exported.
        /// </summary>
        public ISheetsSelection SheetsSelection { get; set; }

        public PublisherConfiguration Configuration { get; set; }

        public int Id
        {
            get { return _category.Id.Value; }
        }

        public string Name
        {
            get { return _category.Name; }
        }

        /// <summary>
        /// This category holds no model elements, so it reports visible, a zero count and no
        /// objects; its content comes only through Attachments.
        /// </summary>
        public bool IsHidden { get { return false; } }

        public bool NestedInstances { get; set; }

        public int GetObjectCount(bool excludeHidden)
        {
            return 0;
        }

        public IEnumerable<IObject> Objects
        {
            get { return Enumerable.Empty<IObject>(); }
        }

        public IEnumerable<IAttachmentInfo> Attachments
        {
            get
            {
                // Sheets are resolved on each enumeration, so a changed SheetsSelection takes
                // effect the next time Attachments is read.
                var sheetsToPublish = GetSheetsToPublish();
                if (sheetsToPublish.Count > 0)
                {
                    Logger.Info("Exporting {0} Sheets", sheetsToPublish.Count);
                    var exported = 0;
                    // Example with the batch size of 10: 23 sheets are exported as batches of 10,
                    // 10 and 3, and the debug log reports them as 1-10, 11-20 and 21-23 of 23.
                    foreach (var chunk in BatchViews(sheetsToPublish))
                    {
                        if (chunk.Count == 0)
                        {
                            continue;
                        }
                        
                        // Each batch gets its own directory under the temp path, named after a
                        // generated temp file name without its extension; any files already there
                        // are deleted so only this export's output is picked up below.
                        var directory = new System.IO.DirectoryInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetTempFileName())));

                        if (!directory.Exists)
                        {
                            directory.Create();
                        }
                        else
                        {
                            directory.GetFiles().ForEach(f =>
                            {
                                f.Delete();
                                return;
                            });
                        }

                        // In accelerated mode no file name is passed and the batch is exported
                        // unmerged; otherwise all views of the batch go into one merged file with
                        // a GUID name.
                        var dwfFileName = Application.AccelerateDwfxExport ? null : $"{Guid.NewGuid()}.dwfx";
                        var mergedViews = !Application.AccelerateDwfxExport;
                        var exportOptions = new DWFXExportOptions
                        {
                            ImageFormat = DWFImageFormat.Lossless,
                            ImageQuality = DWFImageQuality.Max,
                            PaperFormat = ExportPaperFormat.Default,
                            ExportObjectData = true,
                            StopOnError = true,
                            MergedViews = mergedViews,
                            ExportingAreas = false
                        };

                        // Sorted, quoted Category:Name labels of the batch, used in both the debug
                        // log and the error message so a failing batch can be traced to its
                        // sheets.
                        var chunkSheetNames = string.Join(", ", chunk
                            .Select(v => "'" + v.Category.Name.Trim() + ":" + v.Name.Trim() + "'")
                            .OrderBy(sn => sn));

                        try
                        {
                            Logger.Debug("Exporting Sheets ({0}-{1}) of {2} to {3}: {4}",
                                exported + 1,
                                exported + chunk.Count,
                                sheetsToPublish.Count,
                                directory.FullName,
                                chunkSheetNames);
                            // The transaction is committed only when Export returns true; a false
                            // result throws before Commit, and disposing an uncommitted
                            // transaction rolls it back.
                            using (var t = new Transaction(_document, "Exporting Sheets: " + directory.Name))
                            {
                                t.Start();
                                if (!_document.Export(directory.FullName, dwfFileName, GetViewSet(chunk), exportOptions))
                                {
                                    throw new InvalidOperationException("DWFX Export failed");
                                }
                                t.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure, including the false result above, is wrapped with the
                            // batch's sheet names, logged and rethrown, so enumeration stops here;
                            // attachments from earlier batches have already been yielded.
                            var searchException = new InvalidOperationException("Failed to export sheets: " + chunkSheetNames, ex);
                            Logger.Error("Failed to export sheets.  Please review the following sheets for issues:", searchException);
                            throw searchException;
                        }

                        exported += chunk.Count;

                        // Taking every .dwfx in the directory covers both the single merged file
                        // and unmerged output.
                        foreach (var file in directory.GetFiles("*.dwfx"))
                        {
                            // The attachment reads the file's bytes in its constructor, so the
                            // data survives the directory deletion that follows.
                            yield return new RevitSheetsAttachment(file);
                        }

                        try
                        {
                            // Deletion runs only after the caller has moved past this batch's
                            // attachments; a failed delete is logged as a warning and does not
                            // stop later batches.
                            directory.Delete(true);
                        }
                        catch(Exception deleteEx)
                        {
                            Logger.Warn(deleteEx, "Error deleting temp directory");
                        }
                    }
                }
                yield return null;
            }
        }


        private ViewSet GetViewSet(List<Autodesk.Revit.DB.View> views)
        {
            var viewSet = new ViewSet();
            foreach (var view in views)
            {
                viewSet.Insert(view);
            }
            return viewSet;
        }

        /// <summary>
        /// A sheet set can hold other views, so from it only printable drawing sheets are kept; an
        /// id that no longer resolves to a ViewSheetSet throws ArgumentException.
        /// </summary>
        private List<View> GetSheetsToPublish()
        {
            var sheetsToPublish = new List<View>();

            if (this.SheetsSelection == null ||
                this.SheetsSelection.SelectedSheetSet == SheetSet.AllSheets)
            {
                var filteredElementCollector = new FilteredElementCollector(_document);
                filteredElementCollector.WherePasses(new ElementClassFilter(typeof(ViewSheet)));
                var sheets = from vs in filteredElementCollector.OfType<ViewSheet>()
                             where vs.CanBePrinted
                             select vs;
                sheetsToPublish.AddRange(sheets);
            }
            else
            {
                Logger.Info("Get Sheets for " + this.SheetsSelection.SelectedSheetSet.Name +
                    " (" + this.SheetsSelection.SelectedSheetSet.Id + ")");
                var sheetSet = _document.GetElement(this.SheetsSelection.SelectedSheetSet.Id) as ViewSheetSet;
                if (sheetSet != null)
                {
                    var sheets = from vs in sheetSet.Views.OfType<View>()
                                 where vs.CanBePrinted && vs.ViewType == ViewType.DrawingSheet
                                 select vs;
                    sheetsToPublish.AddRange(sheets);
                }
                else
                {
                    throw new ArgumentException("Sheet set not found (" + this.SheetsSelection.SelectedSheetSet.Id + ")");
                }
            }
            return sheetsToPublish;
        }

        /// <summary>
        /// Copies each lazy chunk into a List so the batch can be counted and enumerated several
        /// times without re-running the Take/Skip chain.
        /// </summary>
        public IEnumerable<List<View>> BatchViews(List<View> views)
        {
            foreach (var chunk in Chunk(views))
            {
                var list = new List<View>();
                foreach (var item in chunk)
                {
                    list.Add(item);
                }

                yield return list;
            }
        }

        private IEnumerable<IEnumerable<T>> Chunk<T>(IEnumerable<T> source)
        {
            // A batch holds 500 views in accelerated mode and 10 otherwise; the last batch holds
            // the remainder, and an empty source yields no batches.
            var chunkSize = Application.AccelerateDwfxExport ? 500 : 10;
            while (source.Any())
            {
                yield return source.Take(chunkSize);
                source = source.Skip(chunkSize);
            }
        }
    }
}
