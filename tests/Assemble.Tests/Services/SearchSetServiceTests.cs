/*
 * Checks the Navisworks selection-set XML that SearchSetService.Generate produces from a takeoff
 * hierarchy. The mocked query service returns a federated catalog and a single group, "Walls",
 * holding one type item with one instance, whatever query it is given. The local function parses
 * the output and returns the top view folder. The test then compares the layout with and without
 * instances.
 */
using System.Xml.Linq;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Entities.Takeoff;
using FenleNo.Core;
using FenleNo.Interfaces;
using Moq;
using Xunit;
using static Assemble.Tests.Services.Mocks;

namespace Assemble.Tests.Services;

public class SearchSetServiceTests
{
    [Fact]
    public void NavisworksSelectionSetsFollowTheHierarchy()
    {
        var version = new ModelVersion { Id = 3, ProjectId = 1, ModelDatasource = Datasource.Revit };
        // Unset members return further mocks instead of null, so calls the test does not arrange
        // still succeed.
        var query = new Mock<ITakeoffQueryService> { DefaultValue = DefaultValue.Mock };
        var catalog = new Mock<IModelVersionColumnCatalog> { DefaultValue = DefaultValue.Mock };
        query.Setup(q => q.GetFederatedColumnCatalog(It.IsAny<IEnumerable<ModelVersion>>())).Returns(new FederatedColumnCatalog(new[] { catalog.Object }));
        var item = new TakeoffItem { Children = new[] { new TakeoffInstance { Id = 123456L } } };
        item.Properties.Add(new Property("TypeName") { Value = "Generic" });
        var group = new TakeoffGroup { AssembleName = "Walls", Children = new List<TakeoffBase> { item } };
        query.Setup(q => q.GetTakeoffHierarchy(It.IsAny<Query>(), It.IsAny<ModelVersion[]>())).Returns(new DynamicPropertiesObject[] { group });
        var service = new SearchSetService(query.Object, Loose<IAssemblyCodeService>(),
            Loose<IUnitService>());
        // The output string may begin with a byte-order mark, which XDocument.Parse would reject,
        // so it is trimmed first.
        XElement Walls(bool instances) => XDocument.Parse(service.Generate(new[] { version }, new TakeoffGrouping(), instances).TrimStart('\uFEFF'))
            .Root.Element("selectionsets").Element("viewfolder");

        var folder = Walls(true);
        Assert.Equal("Walls", (string)folder.Attribute("name"));
        // With instances, each instance becomes its own set inside a folder for the type.
        var set = folder.Element("viewfolder").Element("selectionset");
        Assert.Equal("123456", (string)set.Attribute("name"));
        // The set matches elements whose "Element ID" equals the instance id.
        Assert.Equal("Element ID", set.Descendants("category").Single().Value);
        Assert.Equal("123456", set.Descendants("data").Single().Value);
        // Without instances the type is the set, matching each of its instances.
        set = Walls(false).Element("selectionset");
        Assert.Equal("Generic", (string)set.Attribute("name"));
        Assert.Equal("123456", set.Descendants("data").Single().Value);
    }
}
