/*
 * Runs ExcelExportService.Generate against mocks and opens the result with the Open XML SDK to
 * inspect cells, sheets, defined names and data validation formulas. Export wires a query service
 * that returns the given hierarchy and a catalog with one loose version catalog, and an empty
 * project color map. The caller supplies the property repository so one test can feed picklist
 * values.
 */
using System.Security.Claims;
using Assemble.Common.Core.Security;
using Assemble.Common.Environment;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using FenleNo.Core;
using FenleNo.Interfaces;
using Moq;
using Query = Assemble.Domain.Entities.Takeoff.Query;
using FederatedColumn = Assemble.Domain.BusinessObjects.FederatedColumn;
using Xunit;
using static Assemble.Tests.Services.Mocks;

namespace Assemble.Tests.Services;

public class ExcelExportServiceTests
{
    // Exports version 3 of project 1 as the view "My View", sorted by Name, and opens the workbook.
    private static SpreadsheetDocument Export(DynamicPropertiesObject[] hierarchy, IMutableTakeoffPropertyRepository properties)
    {
        var version = new ModelVersion { Id = 3, ProjectId = 1, Name = "V1", ModelDatasource = Datasource.Revit };
        // DefaultValue.Mock makes members that are not set up return mocks instead of null.
        var query = new Mock<ITakeoffQueryService> { DefaultValue = DefaultValue.Mock };
        query.Setup(q => q.GetFederatedColumnCatalog(It.IsAny<IEnumerable<ModelVersion>>()))
            .Returns(new FederatedColumnCatalog(new[] { Loose<IModelVersionColumnCatalog>() }));
        query.Setup(q => q.GetTakeoffHierarchy(It.IsAny<Query>(), It.IsAny<ModelVersion[]>())).Returns(hierarchy);
        var user = new Mock<IUserRequestContext>();
        user.Setup(u => u.User).Returns(new ClaimsPrincipal(new ClaimsIdentity()));
        var env = Loose<IEnvironmentService>();

        var projects = new Mock<IProjectService> { DefaultValue = DefaultValue.Mock };
        projects.Setup(p => p.GetProjectColorMap(1, "")).Returns(new ProjectColorMap(new Assemble.Public.Data.Projects.ColorMap { ValuesMap = new Dictionary<string, Assemble.Public.Data.Projects.RgbColor>() }));

        var service = new ExcelExportService(Loose<ITakeoffGroupingService>(), query.Object, Loose<IAssemblyCodeService>(), Loose<IUnitService>(),
            properties, projects.Object, new ExcelFormulaSanitizerService(env), env, user.Object);
        var stream = new MemoryStream();
        service.Generate(stream, new[] { version }, "My View", null, "Name", SortDirection.Asc);

        // The stream is rewound and opened read-only so the assertions read exactly what Generate
        // wrote.
        stream.Position = 0;
        return SpreadsheetDocument.Open(stream, false);
    }

    [Fact]
    public void TakeoffExportsToAnXlsxThatReadsBack()
    {
        var group = new TakeoffGroup { AssembleName = "Walls", Children = new List<TakeoffBase>() };
        using var doc = Export(new DynamicPropertiesObject[] { group }, Loose<IMutableTakeoffPropertyRepository>());
        var part = doc.WorkbookPart;
        // A cell typed SharedString holds an index into the shared string table, so its text is
        // looked up there; other cells hold their value directly.
        var texts = part.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<Cell>())
            .Select(c => c.DataType?.Value == CellValues.SharedString ? part.SharedStringTablePart.SharedStringTable.ElementAt(int.Parse(c.InnerText)).InnerText : c.InnerText).ToList();
        Assert.Contains(texts, t => t.EndsWith("My View"));
        // The "Item" header must come before the "Walls" group row.
        Assert.True(texts.IndexOf("Item") < texts.IndexOf("Walls"));
        Assert.Contains("Quantity", texts);
        Assert.Equal(2, part.Workbook.Sheets.Count());
    }

    [Fact]
    public void ListValidationRefersToItsDefinedName()
    {
        var properties = new Mock<IMutableTakeoffPropertyRepository> { DefaultValue = DefaultValue.Mock };
        // Version 3 has a picklist for Phase-Created, which should produce a list data validation
        // in the sheet.
        properties.Setup(p => p.GetElementValueDictionary(3)).Returns(new Dictionary<string, IList<string>> { ["Phase-Created"] = new List<string> { "New", "Existing" } });

        using var doc = Export(new DynamicPropertiesObject[0], properties.Object);
        var names = doc.WorkbookPart.Workbook.DefinedNames.Elements<DefinedName>().Select(n => n.Name.Value).ToList();
        var formulas = doc.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<Formula1>()).Select(f => f.Text).ToList();
        Assert.NotEmpty(formulas);
        // Each validation's Formula1 must be exactly one of the workbook's defined names, so every
        // list points at a named range.
        Assert.All(formulas, f => Assert.Contains(f, names));
    }
}
