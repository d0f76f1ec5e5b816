/*
 * Reads assembly codes from the rows of an .xlsx workbook and writes assembly codes back out as a
 * one-sheet .xlsx byte array. ParseAssemblyCodes maps each cell to a header name and hands it to a
 * UniformatClassificationsParser, which fills one AssemblyCode per row. Generate builds the
 * workbook with the OpenXML SDK and resolves category names through the same ICategoryService the
 * parser was built with. A file made by Generate always has Description and Level in its first
 * row, so ParseAssemblyCodes reads that row as its headers. HitTest, MimeType, Extension and
 * DefaultFileName describe the xlsx format that both methods use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;
using FenleNo.Parsing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using Workbook = DocumentFormat.OpenXml.Spreadsheet.Workbook;

namespace FenleNo.Core
{
    public class AssemblyCodeExcelParserService : IAssemblyCodeExcelParserService, IAssemblyCodeParser
    {
        private readonly ICategoryService _categoryService;
        private readonly UniformatClassificationsParser _parser;
        public AssemblyCodeExcelParserService(ICategoryService categoryService)
        {
            _categoryService = categoryService;
            // The parser shares _categoryService with the category lookups in Generate.
            _parser = new UniformatClassificationsParser(categoryService);
        }


        /// <summary>
        /// These names are used by position when the first row lacks Description or Level. That
        /// first row is then read as data, so cell i is parsed under StandardHeaders[i]. They match
        /// the header labels Generate writes when extended properties are included.
        /// </summary>
        private static readonly string[] StandardHeaders = { "Code", "Description", "Level", "Category", "Quantity", "Unit Cost", "Comments" };


        /// <summary>
        /// This is an iterator, so nothing is read until the result is enumerated. The spreadsheet
        /// stays open until enumeration ends or the enumerator is disposed, so the caller must keep
        /// the stream open until then.
        /// </summary>
        public IEnumerable<AssemblyCode> ParseAssemblyCodes(Stream file)
        {

            using (var spreadSheet = SpreadsheetDocument.Open(file, false))
            {
                // Only the first SheetData of the last worksheet part is read, and any other
                // sheets are ignored.
                var sheetData = spreadSheet.WorkbookPart.WorksheetParts.Last().Worksheet.Elements<SheetData>().First();
                var rows = sheetData.Elements<Row>().GetEnumerator();
                rows.MoveNext();
                var headers = rows.Current.Descendants<Cell>().Select(c => ExcelUtility.BuildCellText(c, spreadSheet.WorkbookPart)).ToArray();
                // Example: a first row of Code, Description, Level, Category is kept as the
                // headers and parsing starts at row 2. A first row holding only a code and a
                // description fails this test and becomes the first data row, read under
                // StandardHeaders.
                if ("Description".In(headers) && "Level".In(headers))
                {
                    if (!rows.MoveNext())
                        yield break;
                }
                else
                {
                    headers = StandardHeaders;
                }

                // If the sheet has a header row and no data rows, no code is returned.
                var texts = ExcelUtility.BuildCellTexts(rows.Current, spreadSheet.WorkbookPart, headers);

                // The first data row is always parsed and yielded, even when it is blank. Later
                // rows end the loop at the end of the sheet or at the first row whose cells are
                // all empty or whitespace, so rows after a blank row are never read.
                while (true)
                {
                    var assemblyCode = new AssemblyCode();
                    for (var i = 0; i < headers.Length; i++)
                    {
                        // Each call gets the whole row's texts, the column index and that column's
                        // header name, and the parser uses them to decide what to set on
                        // assemblyCode.
                        _parser.ParseAndSet(assemblyCode, texts, i, headers[i]);
                    }

                    // The code is yielded before the next row is read, so the caller receives each
                    // code as soon as its row is parsed.
                    yield return assemblyCode;
                    if (!rows.MoveNext())
                        break;
                    var currentTexts = ExcelUtility.BuildCellTexts(rows.Current, spreadSheet.WorkbookPart, headers);
                    texts = currentTexts;
                    if (!currentTexts.Any(c => !string.IsNullOrWhiteSpace(c)))
                        break;
                }
            }
        }

        /// <summary>
        /// Writes one header row and then one row per code in enumeration order, and the codes are
        /// enumerated only once.
        /// </summary>
        public byte[] Generate(IEnumerable<AssemblyCode> codes, bool includeExtendedProperties = false)
        {
            using (var memStream = new MemoryStream())
            {
                // memStream wraps the document, so the bytes can still be read from it after the
                // document is closed.
                using (var spreadsheetDocument = SpreadsheetDocument.Create(memStream, SpreadsheetDocumentType.Workbook))
                {
                    var workbookPart = spreadsheetDocument.AddWorkbookPart();
                    workbookPart.Workbook = new Workbook();

                    var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    var sheetData = new SheetData();
                    var worksheet = new Worksheet();

                    var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();

                    stylesPart.Stylesheet = ExcelParser.GetStylesheet(null);

                    var sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild(new Sheets());
                    var sheet = new Sheet()
                    {
                        Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart),
                        SheetId = 1,
                        Name = "Assembly Codes & Unit Costs"
                    };
                    sheets.AppendChild(sheet);

                    // Worksheet properties
                    var sheetProperties = new SheetProperties();
                    // SummaryBelow set to false tells Excel that outline summary rows sit above
                    // their detail rows.
                    sheetProperties.AppendChild(new OutlineProperties()
                    {
                        SummaryBelow = false
                    });



                    // i is the 1-based row index shared by the header and the data rows. The
                    // header is row 1 and the nth code goes in row n+1, so three codes fill rows 2
                    // to 4.
                    var i = 1;
                    var headerRow = new Row()
                    {
                        RowIndex = (uint)i
                    };

                    headerRow.AppendChild(ExcelParser.CreateTextCell("Code", i, "Code", 2));
                    headerRow.AppendChild(ExcelParser.CreateTextCell("Description", i, "Description", 2));
                    headerRow.AppendChild(ExcelParser.CreateTextCell("Level", i, "Level", 2));
                    headerRow.AppendChild(ExcelParser.CreateTextCell("Category", i, "Category", 2));
                    // The extended columns are appended after Category, so they land in columns 5
                    // to 7, which matches the Column entries added below.
                    if (includeExtendedProperties)
                    {
                        headerRow.AppendChild(ExcelParser.CreateTextCell("TakeoffQuantity", i, "Quantity", 2));
                        headerRow.AppendChild(ExcelParser.CreateTextCell("UnitCost", i, "Unit Cost", 2));
                        headerRow.AppendChild(ExcelParser.CreateTextCell("Comments", i, "Comments", 2));
                    }

                    sheetData.AppendChild(headerRow);
                    var codeColumnWidth = 0d;
                    var descriptionColumnWidth = 0d;
                    var levelColumnwidth = 0d;
                    var categoryColumnWidth = 0d;
                    var unitCostColumnWidth = 0d;
                    var takeoffQuantityColumnWidth = 0d;
                    var commentColumnWidth = 0d;

                    // Each width starts from its header label and is then passed back through
                    // CalculateMaxWidthOfString for every value in the loop, so the final width
                    // takes both into account.
                    codeColumnWidth = ExcelParser.CalculateMaxWidthOfString("Code", codeColumnWidth);
                    descriptionColumnWidth = ExcelParser.CalculateMaxWidthOfString("Description", descriptionColumnWidth);
                    levelColumnwidth = ExcelParser.CalculateMaxWidthOfString("Level", levelColumnwidth);
                    categoryColumnWidth = ExcelParser.CalculateMaxWidthOfString("Category", categoryColumnWidth);
                    unitCostColumnWidth = ExcelParser.CalculateMaxWidthOfString("Unit Cost", unitCostColumnWidth);
                    takeoffQuantityColumnWidth = ExcelParser.CalculateMaxWidthOfString("Quantity", takeoffQuantityColumnWidth);
                    commentColumnWidth = ExcelParser.CalculateMaxWidthOfString("Comments", commentColumnWidth);

                    foreach (var assemblyCode in codes)
                    {
                        i++;
                        var row = new Row()
                        {
                            RowIndex = (uint)i
                        };
                        row.AppendChild(ExcelParser.CreateTextCell("Code", i, assemblyCode.Code, null));
                        row.AppendChild(ExcelParser.CreateTextCell("Description", i, assemblyCode.Description, null));
                        row.AppendChild(ExcelParser.CreateNumericCell("Level", i, assemblyCode.Level,ExcelParser.CellStyleIndex[ExcelParser.CellStyle.IntegerUnlocked]));
                        // A null CategoryId gives an empty cell. Otherwise the name comes from a
                        // category lookup, done once per row.
                        var category = assemblyCode.CategoryId==null ? string.Empty:_categoryService.FindById(assemblyCode.CategoryId.Value).Name;
                        row.AppendChild(ExcelParser.CreateTextCell("Category", i, category, null));

                        codeColumnWidth = ExcelParser.CalculateMaxWidthOfString(assemblyCode.Code, codeColumnWidth);
                        descriptionColumnWidth = ExcelParser.CalculateMaxWidthOfString(assemblyCode.Description, descriptionColumnWidth);
                        levelColumnwidth = ExcelParser.CalculateMaxWidthOfString(assemblyCode.Level, levelColumnwidth);
                        categoryColumnWidth = ExcelParser.CalculateMaxWidthOfString(assemblyCode.CategoryId, categoryColumnWidth);


                        if (includeExtendedProperties)
                        {
                            // A missing property comes back as null. It is then written as an
                            // empty text cell or as a null decimal.
                            var takeoffQuantity = assemblyCode.GetExtendedPropertySafely("TakeoffQuantity", null);
                            var unitCost = assemblyCode.GetExtendedPropertySafely("UnitCost", null);
                            var comments = assemblyCode.GetExtendedPropertySafely("Comments", null);
                            // The string cast means TakeoffQuantity and Comments must hold a
                            // string or null; any other type throws InvalidCastException.
                            row.AppendChild(ExcelParser.CreateTextCell("TakeoffQuantity", i, (string)takeoffQuantity ?? string.Empty, null));
                            // Convert.ToDecimal turns the stored unit cost into the number written
                            // in this cell. A value that cannot be converted throws and stops
                            // Generate.
                            row.AppendChild(ExcelParser.CreateNumericCell("UnitCost", i, unitCost == null ? default(decimal?) : Convert.ToDecimal(unitCost), ExcelParser.CellStyleIndex[ExcelParser.CellStyle.DecimalUnlocked]));
                            row.AppendChild(ExcelParser.CreateTextCell("Comments", i, (string)comments ?? string.Empty, null));

                            takeoffQuantityColumnWidth = ExcelParser.CalculateMaxWidthOfString(takeoffQuantity, takeoffQuantityColumnWidth);
                            unitCostColumnWidth = ExcelParser.CalculateMaxWidthOfString(unitCost, unitCostColumnWidth);
                            commentColumnWidth = ExcelParser.CalculateMaxWidthOfString(comments, commentColumnWidth);
                        }

                        sheetData.AppendChild(row);
                    }

                    //Auto Fit columns width
                    worksheet.AppendChild(sheetProperties);
                    // Worksheet children are appended in the order sheetPr, cols, sheetData
                    // because the SpreadsheetML schema requires that order. Columns is filled
                    // after it is attached, which works because the same object is referenced.
                    var columns = new Columns();
                    worksheet.AppendChild(columns);
                    worksheet.AppendChild(sheetData);
                    // Each final width is the measured width plus 2.0, so a measured 8 gives 10.
                    // CustomWidth makes Excel use that value.
                    columns.AppendChild(new Column()
                    {
                        Min = 1,
                        Max = 1,
                        Width = codeColumnWidth + 2.0d,
                        CustomWidth = true
                    });
                    columns.AppendChild(new Column()
                    {
                        Min = 2,
                        Max = 2,
                        Width = descriptionColumnWidth + 2.0d,
                        CustomWidth = true
                    });
                    columns.AppendChild(new Column()
                    {
                        Min = 3,
                        Max = 3,
                        Width = levelColumnwidth + 2.0d,
                        CustomWidth = true
                    });
                    columns.AppendChild(new Column()
                    {
                        Min = 4,
                        Max = 4,
                        Width = categoryColumnWidth + 2.0d,
                        CustomWidth = true
                    });
                    // This uses the same flag as the header row, so column definitions exist only
                    // for columns that were written.
                    if (includeExtendedProperties)
                    {
                        columns.AppendChild(new Column()
                        {
                            Min = 5,
                            Max = 5,
                            Width = takeoffQuantityColumnWidth + 2.0d,
                            CustomWidth = true
                        });
                        columns.AppendChild(new Column()
                        {
                            Min = 6,
                            Max = 6,
                            Width = unitCostColumnWidth + 2.0d,
                            CustomWidth = true
                        });
                        columns.AppendChild(new Column()
                        {
                            Min = 7,
                            Max = 7,
                            Width = commentColumnWidth + 2.0d,
                            CustomWidth = true
                        });
                    }

                    worksheetPart.Worksheet = worksheet;

                    // Close writes the package into memStream. Reading the stream before this
                    // point would give incomplete bytes.
                    spreadsheetDocument.Close();

                    memStream.Flush();
                    // ToArray copies the whole buffer whatever the stream's position is.
                    return memStream.ToArray();
                }
            }
        }

        public string MimeType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        public string Extension => "xlsx";
        public bool HitTest(string fileName)
        {
            // The match ignores case: "codes.XLSX" gives ".xlsx" and passes, while ".xls" and
            // ".csv" fail.
            return (Path.GetExtension(fileName).ToLower()).In(".xlsx");
        }

        public string DefaultFileName => "Assembly Codes and Unit Costs.xlsx";
    }
}
