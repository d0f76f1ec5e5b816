using System.Xml.Linq;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Entities.Takeoff;
using FenleNo.Core;
using FenleNo.Interfaces;
using Moq;
using Xunit;

namespace Assemble.Tests.Services;

public class SearchSetServiceTests
{
    private class Element : TakeoffBase
    {
        public override TakeoffType TakeoffType => TakeoffType.Element;
    }

    [Fact]
    public void NavisworksSelectionSetsFollowTheHierarchy()
    {
        var version = new ModelVersion { Id = 3, ProjectId = 1, ModelDatasource = Datasource.Revit };
        var query = new Mock<ITakeoffQueryService> { DefaultValue = DefaultValue.Mock };
        var catalog = new Mock<IModelVersionColumnCatalog> { DefaultValue = DefaultValue.Mock };
        query.Setup(q => q.GetFederatedColumnCatalog(It.IsAny<IEnumerable<ModelVersion>>())).Returns(new FederatedColumnCatalog(new[] { catalog.Object }));
        var element = new Element();
        element.Properties.Add(new Property("Name") { Value = "123456" });
        var group = new TakeoffGroup { AssembleName = "Walls", Children = new List<TakeoffBase> { element } };
        query.Setup(q => q.GetTakeoffHierarchy(It.IsAny<Query>(), It.IsAny<ModelVersion[]>())).Returns(new DynamicPropertiesObject[] { group });

        var xml = new SearchSetService(query.Object, new Mock<IAssemblyCodeService> { DefaultValue = DefaultValue.Mock }.Object,
            new Mock<IUnitService> { DefaultValue = DefaultValue.Mock }.Object).Generate(new[] { version }, new TakeoffGrouping());

        var doc = XDocument.Parse(xml.TrimStart('\uFEFF'));
        var folder = doc.Root.Element("selectionsets").Element("viewfolder");
        Assert.Equal("Walls", (string)folder.Attribute("name"));
        var set = folder.Element("selectionset");
        Assert.Equal("123456", (string)set.Attribute("name"));
        Assert.Equal("Element ID", set.Descendants("category").Single().Value);
        Assert.Equal("123456", set.Descendants("data").Single().Value);
    }
}
