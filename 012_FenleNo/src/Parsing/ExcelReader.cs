/*
 * Opens a spreadsheet package read-only, indexes its shared strings by position, then lazily
 * streams rows of a named worksheet and converts their cells to strings. Initialize must run
 * before any GetString call, because shared-string cells are resolved only through that index.
 * GetRows reads the sheet while the caller enumerates, so the reader must stay undisposed until
 * enumeration ends. Dispose closes the package before its underlying stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace FenleNo.Parsing
{
	public class ExcelReader : IDisposable
	{
		private readonly SpreadsheetDocument _document;
		/// <summary>
		/// Keys are the item's position as decimal text, e.g. the third item under "2", so a cell's
		/// raw value text is looked up directly without parsing.
		/// </summary>
		private readonly IDictionary<string, SharedStringItem> _sharedItems = new Dictionary<string, SharedStringItem>();
		private readonly Stream _file;
		private readonly bool _includeEmptyString;

		public ExcelReader(string filename, bool includeEmptyStrings = false)
			: this(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), includeEmptyStrings) { }

		public ExcelReader(Stream file, bool includeEmptyStrings = false)
		{
			_includeEmptyString = includeEmptyStrings;
			_file = file;
			_document = SpreadsheetDocument.Open(_file, false);
			Initialize();
		}

		private void Initialize()
		{
			if (Workbook.SharedStringTablePart == null)
			{
				return;
			}

			var items = Workbook.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ToList();

			for (var i = 0; i < items.Count; i++)
			{
				// Invariant culture keeps keys as plain digits that match the cell value text.
				_sharedItems[i.ToString(CultureInfo.InvariantCulture)] = items[i];
			}
		}

		private WorkbookPart Workbook => _document.WorkbookPart;

		public IEnumerable<Sheet> VisibleSheets
		{
			get { return Sheets.Where(s => s.State == null || s.State.Value == SheetStateValues.Visible); }
		}
		public IEnumerable<Sheet> Sheets => Workbook.Workbook.Sheets.Cast<Sheet>();
		public IEnumerable<string> SheetNames => Sheets.Select(s => s.Name.Value);

		public IEnumerable<Row> GetRows(string worksheet)
		{
			// Single throws when no sheet, or more than one, has this name.
			var sheet = Sheets.Single(s => s.Name.Value == worksheet);
			// The sheet's Id is a relationship id, so the part whose id matches holds this sheet's
			// data.
			var part = Workbook.WorksheetParts.Single(s => Workbook.GetIdOfPart(s) == sheet.Id);
			var sheetData = part.Worksheet.Descendants<SheetData>().Single();

			// Streams the XML and loads one Row at a time; the start-element check skips closing
			// tags.
			using (OpenXmlReader rd = OpenXmlReader.Create(sheetData))
			{
				while (rd.Read())
				{
					if (rd.ElementType == typeof(Row) && rd.IsStartElement)
					{
						yield return (Row) rd.LoadCurrentElement();
					}
				}
			}
		}

		public List<string> GetCells(Row row, string[] columns = null)
		{
			// With columns, gaps are padded with empty cells so each string sits at its column
			// position; without them, only stored cells are returned.
			return columns?.Any() == true
				? ExcelUtility.GetAllCells(row, columns).Select(GetString).ToList()
				: row.Descendants<Cell>().Select(GetString).ToList();
		}

		private string GetString(Cell cell)
		{
			if (cell == null)
			{
				return null;
			}

			if (cell.CellValue == null && string.IsNullOrWhiteSpace(cell.InnerText))
			{
				return _includeEmptyString ? string.Empty : null;
			}

			// A non-numeric or out-of-range index falls through and returns the raw value text.
			if (cell.CellValue != null && cell.DataType?.Value == CellValues.SharedString && _sharedItems.TryGetValue(cell.CellValue.InnerText, out _))
			{
				var item = _sharedItems[cell.CellValue.InnerText];
				var text = item.Text;
				// Rich-text items have runs instead of a single Text element, so Text is null and
				// the text of the runs is joined.
				if (text != null)
				{
					return text.Text;
				}

				return string.Concat(item.Elements<Run>().Select(r => r.Text?.Text));
			}

			return cell.CellValue == null
				? cell.InnerText
				: cell.CellValue.Text;
		}

		public void Dispose()
		{
			_document.Dispose();
			_file.Dispose();
		}
	}
}
