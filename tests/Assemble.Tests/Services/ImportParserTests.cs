/*
 * Tests ExcelImportParser on small generated workbooks and ImportService.StageJsonAsync with
 * mocked repositories. Workbook builds an in-memory xlsx with one sheet named "Takeoff" in which
 * each string array becomes a row of inline-string cells.
 */
using Assemble.Domain.Entities;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using FenleNo.Core;
using FenleNo.Parsing;
using Xunit;
using static Assemble.Tests.Services.Mocks;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Interfaces;
using FenleNo.Interfaces;
using Microsoft.AspNetCore.Http;
using Moq;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;

namespace Assemble.Tests.Services;

public class ImportParserTests
{
    /// <summary>
    /// Column letters are 'A' plus the index, so a row can have at most 26 cells; row indexes start
    /// at 1.
    /// </summary>
    private static Stream Workbook(params string[][] rows)
    {
        var stream = new MemoryStream();
        // Disposing the document writes the package into the stream, which is why the stream is
        // rewound only after the using block.
        using (var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var book = doc.AddWorkbookPart();
            book.Workbook = new Workbook();
            var sheetPart = book.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            for (var r = 0; r < rows.Length; r++)
            {
                var row = new Row { RowIndex = (uint)r + 1 };
                for (var c = 0; c < rows[r].Length; c++)
                    row.Append(new Cell { CellReference = $"{(char)('A' + c)}{r + 1}", DataType = CellValues.InlineString, InlineString = new InlineString(new Text(rows[r][c])) });
                data.Append(row);
            }
            sheetPart.Worksheet = new Worksheet(data);
            book.Workbook.AppendChild(new Sheets(new Sheet { Id = book.GetIdOfPart(sheetPart), SheetId = 1, Name = "Takeoff" }));
        }
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void RowsAreReadFromTheHeaderRowOn()
    {
        var versions = new[] { new ModelVersion { Id = 3 } };
        // A title row comes before the header, so the parser must find the header row. The "Group"
        // row has an empty Source Id and is skipped, leaving one row.
        var rows = new ExcelImportParser().GetRows(Workbook(
            new[] { "Takeoff export" },
            new[] { "Item", "Source Id", "Model Version Id", "Comments" },
            new[] { "Wall", "101", "3", "check" },
            new[] { "Group", "", "3", "x" }), versions).ToList();

        var row = Assert.Single(rows);
        Assert.Equal(101, row.MergedKey.SourceId);
        Assert.Equal("check", row.PropertyValues.Single(p => p.Label == "Comments").Value);
    }

    [Fact]
    public void RichTextCellsAreReadAsTheirText()
    {
        var stream = Workbook(new[] { "Item", "Source Id", "Model Version Id", "Comments" }, new[] { "Wall", "101", "3", "x" });
        // The document is reopened for editing so cell D2 can be replaced with index 0 into a
        // shared string split into the runs "che" and "ck". The parser must join the runs into
        // "check".
        using (var doc = SpreadsheetDocument.Open(stream, true))
        {
            var strings = doc.WorkbookPart.AddNewPart<SharedStringTablePart>();
            strings.SharedStringTable = new SharedStringTable(new SharedStringItem(new Run(new Text("che")), new Run(new Text("ck"))));
            var cell = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Cell>().Single(c => c.CellReference == "D2");
            cell.RemoveAllChildren();
            cell.DataType = CellValues.SharedString;
            cell.CellValue = new CellValue("0");
        }
        // Leaving the using block saved the edit, and the stream is rewound for the parser.
        stream.Position = 0;

        var row = Assert.Single(new ExcelImportParser().GetRows(stream, new[] { new ModelVersion { Id = 3 } }).ToList());
        Assert.Equal("check", row.PropertyValues.Single(p => p.Label == "Comments").Value);
    }

    [Fact]
    public void MissingIdentifierColumnsAreReported()
    {
        // Twelve rows that contain only "Item" give no Source Id column anywhere, and the error
        // names the missing column.
        var header = Enumerable.Range(0, 12).Select(i => new[] { "Item" }).ToArray();
        var ex = Assert.Throws<InvalidOperationException>(() => new ExcelImportParser().GetRows(Workbook(header), new[] { new ModelVersion { Id = 3 } }).ToList());
        Assert.Contains("'Source Id'", ex.Message);
    }

    /// <summary>
    /// A row whose only column, "Unknown", matches nothing the catalog can import.
    /// </summary>
    private class JsonRow : ImportRow
    {
        public override IEnumerable<ImportPropertyValue> PropertyValues => new[] { new ImportPropertyValue { Label = "Unknown", Value = "1" } };
        public override IEnumerable<string> ColumnNames => new[] { "Unknown" };
    }

    [Fact]
    public async Task JsonRowsWithNoImportableColumnIsDepotedWithTheError()
    {
        var version = new ModelVersion { Id = 3, ProjectId = 1 };
        var versions = new Mock<IModelVersionRepository>();
        versions.Setup(v => v.FindAllByIdAsync(3)).ReturnsAsync(new[] { version });
        // The catalog has no quantity metadata, and other members return empty values, so no
        // column of the row is importable.
        var catalog = new Mock<IModelVersionColumnCatalog> { DefaultValue = DefaultValue.Empty };
        catalog.Setup(c => c.QuantityMetadata).Returns(new Dictionary<string, PropertyMetadata>());
        var takeoffs = new Mock<ITakeoffRepository>();
        takeoffs.Setup(t => t.GetColumnCatalogAsync(version, true, default)).ReturnsAsync(catalog.Object);
        var depot = new Mock<IDepotRepository<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument>>();
        var maps = new Mock<IEnumerationMapService>();
        maps.Setup(m => m.GetByDataSourceAsync(It.IsAny<Datasource>(), default)).ReturnsAsync(new List<EnumerationMap>());
        var http = new Mock<IHttpContextAccessor>();
        http.Setup(h => h.HttpContext).Returns(new DefaultHttpContext());
        // Dependencies passed as null are ones this staging path is expected not to use; touching
        // one would throw.
        var service = new ImportService(null, depot.Object, Loose<IMutableTakeoffPropertyRepository>(), versions.Object,
            null, maps.Object, new Mock<IAuditEventRepository>().Object, null, takeoffs.Object, null, null, http.Object, null);

        // One result comes back for version 3, and its ImportTicket ties it to the depot entry
        // checked below.
        var result = Assert.Single(await service.StageJsonAsync(new[] { 3 }, new ImportRow[] { new JsonRow() }));

        // The depot must receive the ticket, an acceptable document for version 3 and an error
        // document with the no-columns message.
        depot.Verify(d => d.SaveAsync(It.Is<DepotedItem>(i => i.Ticket == result.ImportTicket), It.Is<ModelVersionAcceptableImportDocument>(a => a.ModelVersionId == 3),
            It.Is<ModelVersionErrorImportDocument>(e => e.Messages.Contains("No columns were found that can be imported."))));
    }

    [Fact]
    public async Task JsonStagingWithoutVersionsStagesNothing()
    {
        // DefaultValue.Empty makes the version lookup return no versions, so version 9 is unknown
        // and nothing is staged.
        var service = new ImportService(null, null, null, new Moq.Mock<Assemble.Data.Interfaces.IModelVersionRepository> { DefaultValue = Moq.DefaultValue.Empty }.Object,
            null, null, null, null, null, null, null, null);
        Assert.Empty(await service.StageJsonAsync(new[] { 9 }, new Assemble.Domain.BusinessObjects.ImportRow[0]));
    }
}
