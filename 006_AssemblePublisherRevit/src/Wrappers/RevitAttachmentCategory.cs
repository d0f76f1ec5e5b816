/*
 * Presents a Revit document's printable sheets as a category that has no objects and whose
 * attachments are DWFX files. Enumerating Attachments drives the work: GetSheetsToPublish picks
 * the sheets, BatchViews and Chunk split them into batches, and each batch is exported inside a
 * transaction to its own temporary folder. The resulting files are read into RevitSheetsAttachment
 * instances and yielded, and then the folder is deleted. Because the getter is an iterator, a
 * batch is exported only when enumeration reaches it. Application.AccelerateDwfxExport sets both
 * the batch size and whether the sheets are merged into one file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Wcf.Contracts;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Revit.DB;
using NLog;

namespace Assemble.Publisher.Revit.Wrappers
{
	/// <summary>
	/// Id and Name come from the wrapped ApplicationCategory; the category itself is never hidden
	/// and carries no objects.
	/// </summary>
	public class RevitAttachmentCategory : ICategory, IConfigurable
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private readonly ApplicationCategory _category;
		private readonly Document _document;

		public RevitAttachmentCategory(Document document, ApplicationCategory category, View originalView)
		{
			_document = document;
			_category = category;
		}

		/// <summary>
		/// When this is null or set to the all-sheets set, every printable sheet in the document is
		/// used; otherwise only the chosen sheet set is used.
		/// </summary>
		public ISheetsSelection SheetsSelection { get; set; }

		public int Id
		{
			get { return _category.Id.Value; }
		}

		public string Name
		{
			get { return _category.Name; }
		}

		public bool IsHidden
		{
			get { return false; }
		}

		public bool NestedInstances { get; set; }

		public int GetObjectCount(bool excludeHidden)
		{
			// Returns 0 whatever excludeHidden is, which matches the empty Objects sequence.
			return 0;
		}

		public IEnumerable<IObject> Objects
		{
			get { return Enumerable.Empty<IObject>(); }
		}

	    /// <summary>
	    /// Nothing runs until the sequence is enumerated, and each new enumeration exports the
	    /// sheets again into new temporary folders.
	    /// </summary>
	    public IEnumerable<IAttachmentInfo> Attachments
	    {
	        get
	        {
                List<View> sheetsToPublish = GetSheetsToPublish();

                if (sheetsToPublish.Count > 0)
		        {
                    Logger.Info("Exporting {0} Sheets", sheetsToPublish.Count);

                    // Counts the sheets already exported so the debug log can show the range
                    // covered by each batch.
                    int exported = 0;
                    foreach (List<View> batch in BatchViews(sheetsToPublish))
                    {
                        if (batch.Count == 0) { continue; }

                        // The folder is named after a fresh temporary file name without its
                        // extension, which gives each batch its own folder under the temp path.
                        DirectoryInfo directory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetTempFileName())));
                        if (!directory.Exists)
                        {
                            directory.Create();
                        }
                        else
                        {
                            // Any existing files are removed so that the later "*.dwfx" scan picks
                            // up only this batch's output.
                            directory.GetFiles().ForEach(f => f.Delete());
                        }

                        // In accelerated mode no file name is passed and MergedViews is false;
                        // otherwise all views go into one merged file named by a new GUID.
                        var fileName = Application.AccelerateDwfxExport ? null : $"{Guid.NewGuid()}.dwfx";
                        var mergedViews = !Application.AccelerateDwfxExport;
                        
                        HostExecute.Invoke(() =>
                        {
                            // Each entry is a sorted, quoted 'Category:Name' string, used in both
                            // the debug log and the error message.
                            string sheetIds = string.Join(", ", batch.Select(v => "'" + v.Category.Name.Trim() + ":" + v.Name.Trim() + "'").OrderBy(sn => sn));
                            try
                            {
                                // With 23 sheets in non-accelerated mode, this logs (1-10), then
                                // (11-20), then (21-23), each "of 23".
                                Logger.Debug("Exporting Sheets ({0}-{1}) of {2} to {3}: {4}", exported + 1, exported + batch.Count, sheetsToPublish.Count, directory.FullName, sheetIds);

                                var options = new DWFXExportOptions
                                {
                                    ImageFormat = DWFImageFormat.JPEG,
                                    ImageQuality = DWFImageQuality.Maximum,
                                    PaperFormat = ExportPaperFormat.Sheet,
                                    ExportObjectData = true,
                                    StopOnError = true,
                                    MergedViews = mergedViews,
                                    ExportingAreas = false
                                };

                                // The export runs inside a transaction, and Commit is reached only
                                // when Export returns true; a false result throws instead.
                                using (Transaction t = new Transaction(_document, "Exporting Sheets: " + directory.Name))
                                {
                                    t.Start();
                                    if (!_document.Export(directory.FullName, fileName, GetViewSet(batch), options))
                                    {
                                        throw new InvalidOperationException("DWFX Export failed");
                                    }
                                    t.Commit();
                                }
                            }
                            catch (Exception e)
                            {
                                // Wraps any failure with the list of sheets in the batch, logs it,
                                // and rethrows, which ends the enumeration of Attachments.
                                var exception = new InvalidOperationException("Failed to export sheets: " + sheetIds, e);
                                Logger.Error<InvalidOperationException>("Failed to export sheets.  Please review the following sheets for issues:", exception);
                                throw exception;
                            }
                        });
                        exported += batch.Count;

                        // RevitSheetsAttachment reads the file bytes in its constructor, so the
                        // folder can be deleted once this loop finishes.
                        foreach (FileInfo fileInfo in directory.GetFiles("*.dwfx"))
                        {
                            yield return new RevitSheetsAttachment(fileInfo);
                        }

                        try
                        {
                            // Cleanup runs only after the consumer has enumerated past this
                            // batch's yields. A failed delete is only logged, so export continues.
                            directory.Delete(true);
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(e, "Error deleting temp directory");
                        }
		            }
                }

                yield return null;
	        }
	    }

	    /// <summary>
	    /// Copies the batch into the ViewSet type that Document.Export expects.
	    /// </summary>
	    private ViewSet GetViewSet(List<View> views)
	    {
	        var viewSet = new ViewSet();
	        foreach (var view in views)
	        {
	            viewSet.Insert(view);
            }
	        return viewSet;
	    }

	    /// <summary>
	    /// When a specific sheet set is chosen, its element must resolve to a ViewSheetSet or an
	    /// ArgumentException is thrown. Its views are then limited to printable drawing sheets.
	    /// </summary>
	    private List<View> GetSheetsToPublish()
	    {
	        var viewsheets = new List<View>();
	        if (SheetsSelection == null || SheetsSelection.SelectedSheetSet == SheetSet.AllSheets)
	        {
	            HostExecute.Invoke(() =>
	            {
	                var c = new FilteredElementCollector(_document);
	                c.WherePasses(new ElementClassFilter(typeof (ViewSheet)));
	                viewsheets.AddRange(
	                    c.OfType<ViewSheet>().Where(vs => vs.CanBePrinted));
	            });
	        }
	        else
	        {
	            HostExecute.Invoke(() =>
	            {
	                Logger.Info("Get Sheets for " + SheetsSelection.SelectedSheetSet.Name + " (" + SheetsSelection.SelectedSheetSet.Id + ")");
	                var sheetSet = _document.GetElement(SheetsSelection.SelectedSheetSet.Id) as ViewSheetSet;
	                if (sheetSet != null)
	                {
	                    viewsheets.AddRange(
	                        sheetSet.Views
	                            .OfType<View>()
	                            .Where(vs => vs.CanBePrinted && vs.ViewType == ViewType.DrawingSheet));
	                }
	                else
	                {
	                    throw new ArgumentException("Sheet set not found (" + SheetsSelection.SelectedSheetSet.Id + ")");
	                }
	            });
	        }
	        return viewsheets;
	    }

        /// <summary>
        /// Copies each deferred chunk into its own List so that later batches do not re-evaluate
        /// the Take/Skip chain.
        /// </summary>
        public IEnumerable<List<View>> BatchViews(List<View> views)
        {
            foreach (var chunk in Chunk(views))
            {
                var batch = new List<View>();
                foreach (var view in chunk)
                {
                    batch.Add(view);
                }

                yield return batch;
            }
        }

        private IEnumerable<IEnumerable<T>> Chunk<T>(IEnumerable<T> source) 
        {
            // The batch size is 500 in accelerated mode and 10 otherwise; for example, 23 views
            // give chunks of 10, 10 and 3.
            var chunkSize = Application.AccelerateDwfxExport ? 500 : 10;
            while (source.Any())
            {
                yield return source.Take(chunkSize);
                source = source.Skip(chunkSize);
            }
        }

        public PublisherConfiguration Configuration { get; set; }
    }

    /// <summary>
    /// Holds an exported file's name and its entire contents in memory; the bytes are read when the
    /// object is constructed.
    /// </summary>
    public class RevitSheetsAttachment : IAttachmentInfo
    {
        public RevitSheetsAttachment(FileInfo file)
        {

            Data = File.ReadAllBytes(file.FullName);
            Name = file.Name;
        }
        public byte[] Data { get; }
        public string Name { get; }
    }
}
