/*
 * Tests the Excel and tab-text parsers for assembly codes and data tree codes. It covers xlsx
 * round trips, header-only workbooks, header and blank-line skipping, Revit category mapping, unit
 * cost export and error messages. Categories() supplies a mock with the single category Walls (id
 * 7, RevitCategoryId -2000011), found by id, by predicate or in full.
 */
using System.Linq.Expressions;
using System.Text;
using Assemble.Domain.Entities;
using FenleNo.Core;
using FenleNo.Interfaces;
using Moq;
using Xunit;

namespace Assemble.Tests.Services;

public class ClassificationCodeParserTests
{
    private static readonly Category Walls = new Category { Id = 7, Name = "Walls", RevitCategoryId = -2000011 };

    private static ICategoryService Categories()
    {
        var service = new Mock<ICategoryService>();
        service.Setup(s => s.FindById(7)).Returns(Walls);
        service.Setup(s => s.FindBy(It.IsAny<Expression<Func<Category, bool>>>()))
            .Returns((Expression<Func<Category, bool>> e) => new[] { Walls }.Where(e.Compile()).ToList());
        service.Setup(s => s.FindAll()).Returns(new[] { Walls });
        return service.Object;
    }

    private static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void AssemblyCodesRoundTripThroughXlsx()
    {
        var parser = new AssemblyCodeExcelParserService(Categories());
        var code = new AssemblyCode { Code = "B2010", Description = "Exterior Walls", Level = 3, CategoryId = 7 };
        code.ExtendedProperties["TakeoffQuantity"] = "Area";
        // UnitCost goes in as the double 12.5 and is expected back as the float 12.5f.
        code.ExtendedProperties["UnitCost"] = 12.5d;

        // includeExtendedProperties makes the workbook carry TakeoffQuantity and UnitCost so they
        // can be read back.
        var bytes = parser.Generate(new[] { code }, includeExtendedProperties: true);
        var read = parser.ParseAssemblyCodes(new MemoryStream(bytes)).ToList();

        var back = Assert.Single(read);
        Assert.Equal(("B2010", "Exterior Walls", 3, (int?)7), (back.Code, back.Description, back.Level, back.CategoryId));
        Assert.Equal("Area", back.ExtendedProperties["TakeoffQuantity"]);
        Assert.Equal(12.5f, back.ExtendedProperties["UnitCost"]);
    }

    [Fact]
    public void HeaderOnlyWorkbooksGiveNoCodes()
    {
        var parser = new AssemblyCodeExcelParserService(Categories());
        // A workbook holding only the header row must parse to no codes for both code kinds.
        Assert.Empty(parser.ParseAssemblyCodes(new MemoryStream(parser.Generate(Array.Empty<AssemblyCode>(), true))).ToList());

        var trees = new DataTreeCodeExcelParserService(Categories());
        Assert.Empty(trees.ParseDataTreeCodes(new MemoryStream(trees.Generate(Array.Empty<DataTreeCode>(), true))).ToList());
    }

    [Fact]
    public void AssemblyCodesFromTabTextSkipHeaderAndBlankLines()
    {
        var parser = new AssemblyCodeTextParserService(Categories());
        // The "Code" header line and the empty line are skipped. On the last line the fourth field
        // -2000011 is a Revit category id that maps to category 7, followed by Area and a unit
        // cost of 12.5.
        var codes = parser.ParseAssemblyCodes(Text("Code\tDescription\tLevel\r\nB\tShell\t1\r\n\r\nB2010\tExterior Walls\t3\t-2000011\tArea\t12.5\r\n")).ToList();

        Assert.Equal(new[] { "B", "B2010" }, codes.Select(c => c.Code));
        Assert.Equal(7, codes[1].CategoryId);
        Assert.Equal(12.5f, codes[1].ExtendedProperties["UnitCost"]);
        // Generated text writes the category back as its Revit id -2000011, not the internal id 7.
        Assert.Contains("B2010\tExterior Walls\t3\t-2000011", Encoding.ASCII.GetString(parser.Generate(codes)));
    }

    [Fact]
    public void DataTreeCodesRoundTripThroughXlsxAndParseFromText()
    {
        var excel = new DataTreeCodeExcelParserService(Categories());
        var code = new DataTreeCode { Code = "01", Description = "Site", Level = 1, CategoryId = 7 };
        var back = Assert.Single(excel.ParseDataTreeCodes(new MemoryStream(excel.Generate(new[] { code }))).ToList());
        Assert.Equal(("01", "Site", 1, (int?)7), (back.Code, back.Description, back.Level, back.CategoryId));

        var text = new DataTreeCodeTextParserService(Categories());
        // The level "2.5" is read as 2, the sixth field "3" fills the unit cost position (as the
        // 12.5 case below shows), and the seventh becomes Comments.
        var parsed = Assert.Single(text.ParseDataTreeCodes(Text("02\tBuilding\t2.5\t\t\t3\tcheck\n")).ToList());
        Assert.Equal(2, parsed.Level);
        Assert.Equal("check", parsed.ExtendedProperties["Comments"]);
    }

    [Fact]
    public void ParsedUnitCostsExportToXlsx()
    {
        // The empty fourth field leaves the category unset, while Area and 12.5 still travel
        // through to the xlsx and back.
        var codes = new AssemblyCodeTextParserService(Categories()).ParseAssemblyCodes(Text("B2010\tExterior Walls\t3\t\tArea\t12.5\n"));
        var excel = new AssemblyCodeExcelParserService(Categories());
        var code = Assert.Single(excel.ParseAssemblyCodes(new MemoryStream(excel.Generate(codes, true))).ToList());
        Assert.Equal(12.5f, code.ExtendedProperties["UnitCost"]);

        var trees = new DataTreeCodeTextParserService(Categories()).ParseDataTreeCodes(Text("01\tSite\t1\t\t\t12.5\n"));
        var treeExcel = new DataTreeCodeExcelParserService(Categories());
        var tree = Assert.Single(treeExcel.ParseDataTreeCodes(new MemoryStream(treeExcel.Generate(trees, true))).ToList());
        Assert.Equal(12.5f, tree.ExtendedProperties["UnitCost"]);
    }

    [Fact]
    public void BadLinesFailWithTheLineInTheMessage()
    {
        var parser = new AssemblyCodeTextParserService(Categories());
        // The assembly text parser rejects the level "2.0", and the message repeats the raw line;
        // ToList forces the lazy parse so the throw happens inside the lambda.
        var ex = Assert.Throws<Exception>(() => parser.ParseAssemblyCodes(Text("B10\tShell\t2.0\n")).ToList());
        Assert.Contains("B10\tShell\t2.0", ex.Message);
        // File type is chosen by extension without regard to case; the Excel parser does not claim
        // ".txt".
        Assert.True(parser.HitTest("codes.TSV"));
        Assert.False(new AssemblyCodeExcelParserService(Categories()).HitTest("codes.txt"));
    }
}
