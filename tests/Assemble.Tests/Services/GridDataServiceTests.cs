/*
 * Tests GridDataService.GetData: an expanded type node returns its instance rows, and a grouping
 * whose fields the model version cannot group by is marked invalid.
 */
using Assemble.Common.Environment;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Public.Data.Grid;
using FenleNo;
using FenleNo.Interfaces;
using Moq;
using Xunit;
using static Assemble.Tests.Services.Mocks;

namespace Assemble.Tests.Services;

public class GridDataServiceTests
{
    [Fact]
    public void ExpandedTypeNodeListsItsInstanceRows()
    {
        var version = new ModelVersion { Id = 7, ProjectId = 1, ModelDatasource = Datasource.Revit };
        var query = new Mock<ITakeoffQueryService> { DefaultValue = DefaultValue.Mock };
        // The item has one instance, with id 9.
        query.Setup(q => q.GetInstancesForItem(It.IsAny<Query>(), version)).Returns(new[] { new TakeoffInstance { Id = 9L } });
        var service = new GridDataService(query.Object, Loose<IEnvironmentService>(), Loose<IUnitService>(), Loose<ITakeoffGroupingService>(),
            Loose<IAssemblyCodeService>(), Loose<IProjectService>());

        // The expected instance row id is the node id with "_9" appended, at tree level 1.
        var rows = service.GetData(1, new GridDataRequest { NodeId = "_7_Walls_42" }, new List<ModelVersion> { version }).Rows;

        // Rows are dynamic objects, so fields are cast back to their types before comparing.
        dynamic row = Assert.Single(rows);
        Assert.Equal(("instance", "_7_Walls_42_9", 1), ((string)row.RowType, (string)row.Id, (int)row.tree_level));
    }

    [Fact]
    public void GroupingFieldsTheVersionCannotGroupByMakeTheGroupingInvalid()
    {
        var version = new ModelVersion { Id = 7, ProjectId = 1, ModelDatasource = Datasource.Revit };
        var query = new Mock<ITakeoffQueryService> { DefaultValue = DefaultValue.Mock };
        // Only Level is groupable for this version, but the grouping asks for Level and Phase, so
        // Phase makes it invalid.
        query.Setup(q => q.GetGroupableProperties(It.IsAny<FederatedColumnCatalog>(), It.IsAny<Datasource>(), It.IsAny<ModelVersion>()))
            .Returns(new Dictionary<string, string> { ["Level"] = "Level" });
        var grouping = new TakeoffGrouping();
        grouping.SetFieldList(new[] { "Level", "Phase" });
        var groupings = new Mock<ITakeoffGroupingService> { DefaultValue = DefaultValue.Mock };
        groupings.Setup(g => g.GetByIdDapper(5)).Returns(grouping);
        var service = new GridDataService(query.Object, Loose<IEnvironmentService>(), Loose<IUnitService>(), groupings.Object,
            Loose<IAssemblyCodeService>(), Loose<IProjectService>());

        var result = service.GetData(1, new GridDataRequest { GroupingId = 5 }, new List<ModelVersion> { version });

        Assert.False(result.IsGroupingValid);
    }
}
