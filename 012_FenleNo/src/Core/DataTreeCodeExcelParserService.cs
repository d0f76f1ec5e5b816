/*
 * Reads and writes a tree of codes as an xlsx workbook. ParseDataTreeCodes opens the stream
 * read-only and takes rows from the last worksheet part. It decides whether the first row is a
 * header, then lazily yields one DataTreeCode per row by handing each cell to the shared
 * UniformatClassificationsParser. Repeated header names are logged after reading stops. Generate
 * builds a one-sheet workbook in memory with a header row and one row per code, looks up category
 * names through the category service, and sizes columns from their running text widths. The
 * remaining members handle the xlsx file name, MIME type and extension.
 */
namespace FenleNo.Core
{
    using Assemble.Common;
    using Assemble.Common.Extensions;
    using Assemble.Domain.Entities;
    using Assemble.Public.Logging;
    using FenleNo.Interfaces;
    using FenleNo.Parsing;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.Extensions.Logging;
    using SpreadsheetDocument = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument;
    using ILogger = Microsoft.Extensions.Logging.ILogger;

    public class DataTreeCodeExcelParserService : IDataTreeCodeExcelParserService
    {
        /// <summary>
        /// Static, so every instance shares it; it is used only to warn about repeated header names
        /// after parsing.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Built in the constructor from the same category service; ParseAndSet gives it one cell
        /// at a time together with that cell's header name.
        /// </summary>
        private readonly UniformatClassificationsParser _parser;
        private readonly ICategoryService _categoryService;

        /// <summary>
        /// Used when the first row is not a header, so the cell at position i of each row is read
        /// as StandardHeaders[i]; the order of these names is the column order expected in such
        /// sheets.
        /// </summary>
        private static readonly string[] StandardHeaders = new[] { "Code", "Description", "Level", "Category", "Quantity", "Unit Cost", "Comments" };

        public DataTreeCodeExcelParserService(ICategoryService categoryService)
        {
            _categoryService = categoryService;
            _parser = new UniformatClassificationsParser(categoryService);
        }

        /// <summary>
        /// An iterator, so nothing runs until enumeration starts, not even opening the document.
        /// The stream must stay open and readable while the caller enumerates. The document is
        /// disposed when enumeration ends or is abandoned. Duplicate-column warnings are logged
        /// only if enumeration reaches the end.
        /// </summary>
        public IEnumerable<DataTreeCode> ParseDataTreeCodes(Stream file)
        {
            using (var spreadSheet = SpreadsheetDocument.Open(file, false))
            {
                // Both dictionaries live for the whole parse. columnsIncluded maps each header
                // name to the position of its first occurrence. ignoredColumns records the second
                // position of a repeated name, and a third occurrence is not recorded.
                var columnsIncluded = new Dictionary<string, int>();
                var ignoredColumns = new Dictionary<string, int>();

                // Use the last worksheet part found in the spreadsheet.
                var rows = spreadSheet.WorkbookPart.WorksheetParts.Last().Worksheet.Elements<SheetData>().First().Elements<Row>();
                var enumerator = rows.GetEnumerator();
                enumerator.MoveNext();
                // The first row is read cell by cell in document order, without the header array
                // that later rows are built with.
                var line = enumerator.Current.Descendants<Cell>().Select(c => ExcelUtility.BuildCellText(c, spreadSheet.WorkbookPart)).ToArray();

                string[] headers;
                // A header row is recognised only if it contains both "Description" and "Level";
                // any other first row is parsed as data under StandardHeaders. A header row with
                // no data rows gives no codes.
                if ("Description".In(line) && "Level".In(line))
                {
                    headers = line;
                    if (!enumerator.MoveNext())
                        yield break;
                }
                else
                {
                    headers = StandardHeaders;
                }
                // Later rows are built with the header array, and the loop below reads them by the
                // same positions i.
                line = ExcelUtility.BuildCellTexts(enumerator.Current, spreadSheet.WorkbookPart, headers);

                while (true)
                {
                    var code = new DataTreeCode();

                    // Example with headers Code, Description, Level, Code: positions 0 to 2 are
                    // parsed and stored in columnsIncluded. At position 3, columnsIncluded["Code"]
                    // is 0, not 3, so Code→3 goes into ignoredColumns and that cell is never
                    // parsed on any row.
                    for (var i = 0; i < headers.Length; ++i)
                    {
                        var cHeader = headers[i];
                        if (columnsIncluded.ContainsKey(cHeader))
                        {
                            // After the first row every header name is in columnsIncluded, so this
                            // test is what lets only the first column with a given name set a
                            // value.
                            if (columnsIncluded[cHeader] == i)
                            {
                                _parser.ParseAndSet(code, line, i, headers[i]);
                            }
                            else if (!ignoredColumns.ContainsKey(cHeader))
                            {
                                ignoredColumns.Add(cHeader, i);
                            }
                        }
                        else
                        {
                            columnsIncluded.Add(cHeader, i);

                            _parser.ParseAndSet(code, line, i, headers[i]);
                        }
                    }

                    // Each row yields a new DataTreeCode, so callers can keep references across
                    // iterations.
                    yield return code;

                    if (!enumerator.MoveNext())
                    {
                        break;
                    }

                    // Reading stops at the first row whose cells are all empty or whitespace, so
                    // rows below a blank row are never read. The first data row is not checked
                    // this way and is always yielded.
                    line = ExcelUtility.BuildCellTexts(enumerator.Current, spreadSheet.WorkbookPart, headers);
                    if (!line.Any(c => !string.IsNullOrWhiteSpace(c)))
                    {
                        break;
                    }
                }

                // One warning is written per repeated header name, giving the position that was
                // skipped.
                if (ignoredColumns.Any())
                {
                    foreach (var item in ignoredColumns)
                    {
                        Logger.LogWarning($"Duplicate column found for '{item.Key}', position: {item.Value}, second occurance ignored.");
                    }
                }
            }
        }

        /// <summary>
        /// Writes the finished workbook bytes at the stream's current position and leaves the
        /// position after them.
        /// </summary>
        public void Generate(MemoryStream stream, IEnumerable<DataTreeCode> codes, bool includeExtendedProperties = false)
        {
            var data = Generate(codes, includeExtendedProperties);
            // Copy to output stream or you will get a Stream closed exception.
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Builds the whole workbook in a private MemoryStream and returns its bytes. Codes are
        /// enumerated once, and a code with a CategoryId costs one FindById call.
        /// </summary>
        public byte[] Generate(IEnumerable<DataTreeCode> codes, bool includeExtendedProperties = false)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var spreadSheet = SpreadsheetDocument.Create(memoryStream, SpreadsheetDocumentType.Workbook))
                {
                    var workbookpart = spreadSheet.AddWorkbookPart();
                    workbookpart.Workbook = new Workbook();
                    var worksheetPart = workbookpart.AddNewPart<WorksheetPart>();

                    var sheetData = new SheetData();
                    var worksheet = new Worksheet();
                    var stylePart = workbookpart.AddNewPart<WorkbookStylesPart>();
                    // Cell style indexes used below, the literal 2 on header cells and the
                    // CellStyleIndex entries, refer to this stylesheet.
                    stylePart.Stylesheet = ExcelParser.GetStylesheet(null);
                    var sheets = spreadSheet.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());
                    // The only sheet, linked to worksheetPart through its relationship id.
                    var sheetRecord = new Sheet()
                    {
                        Id = spreadSheet.WorkbookPart.GetIdOfPart(worksheetPart),
                        SheetId = 1,
                        Name = "Codes & Unit Costs"
                    };
                    sheets.AppendChild(sheetRecord);
                    var sheetProperties = new SheetProperties();
                    // SummaryBelow = false places outline summary rows above their detail rows.
                    sheetProperties.AppendChild(new OutlineProperties { SummaryBelow = false });

                    var index = 1;
                    // index is the 1-based sheet row number: the header is row 1 and each code
                    // takes the next row, 2, 3 and so on.
                    var excelPart = new Row { RowIndex = (uint)index };
                    excelPart.AppendChild(ExcelParser.CreateTextCell(nameof(DataTreeCode.Code), index, nameof(DataTreeCode.Code), 2));
                    excelPart.AppendChild(ExcelParser.CreateTextCell(nameof(DataTreeCode.Description), index, nameof(DataTreeCode.Description), 2));
                    excelPart.AppendChild(ExcelParser.CreateTextCell(nameof(DataTreeCode.Level), index, nameof(DataTreeCode.Level), 2));
                    excelPart.AppendChild(ExcelParser.CreateTextCell("Category", index, "Category", 2));

                    if (includeExtendedProperties)
                    {
                        // The labels Quantity, Unit Cost and Comments match StandardHeaders.
                        // Because this header row contains Description and Level,
                        // ParseDataTreeCodes treats it as a header and reads these labels as
                        // header names.
                        excelPart.AppendChild(ExcelParser.CreateTextCell("TakeoffQuantity", index, "Quantity", 2));
                        excelPart.AppendChild(ExcelParser.CreateTextCell("UnitCost", index, "Unit Cost", 2));
                        excelPart.AppendChild(ExcelParser.CreateTextCell("Comments", index, "Comments", 2));
                    }

                    sheetData.AppendChild(excelPart);

                    // Each width is passed back into CalculateMaxWidthOfString together with a new
                    // value, so it builds up over the header labels and every row.
                    double codeWidth = 0;
                    double descriptionWidth = 0;
                    double levelWidth = 0;
                    double categoryWidth = 0;
                    double quantityWidth = 0;
                    double unitCostWidth = 0;
                    double commentsWidth = 0;

                    codeWidth = ExcelParser.CalculateMaxWidthOfString(nameof(DataTreeCode.Code), codeWidth);
                    descriptionWidth = ExcelParser.CalculateMaxWidthOfString(nameof(DataTreeCode.Description), descriptionWidth);
                    levelWidth = ExcelParser.CalculateMaxWidthOfString(nameof(DataTreeCode.Level), levelWidth);
                    categoryWidth = ExcelParser.CalculateMaxWidthOfString("Category", categoryWidth);
                    unitCostWidth = ExcelParser.CalculateMaxWidthOfString("Unit Cost", unitCostWidth);
                    quantityWidth = ExcelParser.CalculateMaxWidthOfString("Quantity", quantityWidth);
                    commentsWidth = ExcelParser.CalculateMaxWidthOfString("Comments", commentsWidth);

                    foreach (var code in codes)
                    {
                        index++;
                        var row = new Row { RowIndex = (uint)index };
                        row.AppendChild(ExcelParser.CreateTextCell(nameof(DataTreeCode.Code), index, code.Code));
                        row.AppendChild(ExcelParser.CreateTextCell(nameof(DataTreeCode.Description), index, code.Description));
                        row.AppendChild(ExcelParser.CreateNumericCell(nameof(DataTreeCode.Level), index, code.Level, ExcelParser.CellStyleIndex[ExcelParser.CellStyle.IntegerUnlocked]));
                        // A null CategoryId gives an empty Category cell; otherwise the category
                        // name is fetched by id for each row.
                        var cat = code.CategoryId == null ? string.Empty : _categoryService.FindById(code.CategoryId.Value).Name;
                        row.AppendChild(ExcelParser.CreateTextCell("Category", index, cat));

                        codeWidth = ExcelParser.CalculateMaxWidthOfString(code.Code, codeWidth);
                        descriptionWidth = ExcelParser.CalculateMaxWidthOfString(code.Description, descriptionWidth);
                        levelWidth = ExcelParser.CalculateMaxWidthOfString(code.Level, levelWidth);
                        categoryWidth = ExcelParser.CalculateMaxWidthOfString(code.CategoryId, categoryWidth);

                        if (includeExtendedProperties)
                        {
                            // Extended values are looked up by the QuantityTakeoff property names.
                            // A null unit cost becomes a null decimal rather than zero.
                            var quantity = code.GetExtendedPropertySafely(nameof(QuantityTakeoff.TakeoffQuantity));
                            var unitCost = code.GetExtendedPropertySafely(nameof(QuantityTakeoff.UnitCost));
                            var comments = code.GetExtendedPropertySafely(nameof(QuantityTakeoff.Comments));

                            row.AppendChild(ExcelParser.CreateTextCell("TakeoffQuantity", index, (string)quantity ?? string.Empty));
                            row.AppendChild(ExcelParser.CreateNumericCell("UnitCost", index, unitCost == null ? default(decimal?) : Convert.ToDecimal(unitCost), ExcelParser.CellStyleIndex[ExcelParser.CellStyle.DecimalUnlocked]));
                            row.AppendChild(ExcelParser.CreateTextCell("Comments", index, (string)comments ?? string.Empty));

                            quantityWidth = ExcelParser.CalculateMaxWidthOfString(quantity, quantityWidth);
                            unitCostWidth = ExcelParser.CalculateMaxWidthOfString(unitCost, unitCostWidth);
                            commentsWidth = ExcelParser.CalculateMaxWidthOfString(comments, commentsWidth);
                        }

                        sheetData.AppendChild(row);
                    }

                    // SpreadsheetML requires sheetPr, then cols, then sheetData inside a
                    // worksheet; in another order Excel reports the file as damaged.
                    worksheet.AppendChild(sheetProperties);
                    // Append Column Widths.
                    var properties = new Columns();
                    worksheet.AppendChild(properties);
                    worksheet.AppendChild(sheetData);

                    // Set the widths for cells.
                    properties.AppendChild(new Column {  Min = 1, Max = 1, Width = codeWidth + 2, CustomWidth = true });
                    properties.AppendChild(new Column { Min = 2, Max = 2, Width = descriptionWidth + 2, CustomWidth = true });
                    properties.AppendChild(new Column { Min = 3, Max = 3, Width = levelWidth + 2, CustomWidth = true });
                    properties.AppendChild(new Column { Min = 4, Max = 4, Width = categoryWidth + 2, CustomWidth = true });

                    // Width entries for columns 5 to 7 are written only when those columns were
                    // written.
                    if (includeExtendedProperties)
                    {
                        properties.AppendChild(new Column { Min = 5, Max = 5, Width = quantityWidth + 2, CustomWidth = true });
                        properties.AppendChild(new Column { Min = 6, Max = 6, Width = unitCostWidth + 2, CustomWidth = true });
                        properties.AppendChild(new Column { Min = 7, Max = 7, Width = commentsWidth + 2, CustomWidth = true });
                    }

                    worksheetPart.Worksheet = worksheet;
                    // Closing the package writes its parts into memoryStream, so the bytes are
                    // read only after this; read earlier, they would not form a complete package.
                    spreadSheet.Close();

                    memoryStream.Flush();
                    return memoryStream.ToArray();
                }
            }
        }

        public string GetSanitizedFileName(string name)
        {
            // Builds a regex character class from the invalid file name characters plus ';'. The +
            // makes each run of them one underscore: "a/b;;c" gives "a_b_c.xlsx".
            var unsafeCharPattern = $"[{Regex.Escape(new string((Path.GetInvalidFileNameChars().Union(new[] { ';' })).ToArray()))}]+";

            return Regex.Replace(name, unsafeCharPattern, "_") + "." + Extension;
        }

        public string MimeType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

        public string Extension => "xlsx";

        /// <summary>
        /// The extension is lower-cased first, so "Codes.XLSX" matches; ".xls" does not.
        /// </summary>
        public bool HitTest(string fileName) => Path.GetExtension(fileName).ToLower().In(".xlsx");

        public string DefaultFileName => "Data Tree Codes and Unit Costs.xlsx";

    }
}
