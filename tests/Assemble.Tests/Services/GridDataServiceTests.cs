using Assemble.Common.Environment;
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
        query.Setup(q => q.GetInstancesForItem(It.IsAny<Query>(), version)).Returns(new[] { new TakeoffInstance { Id = 9L } });
        var service = new GridDataService(query.Object, Loose<IEnvironmentService>(), Loose<IUnitService>(), Loose<ITakeoffGroupingService>(),
            Loose<IAssemblyCodeService>(), Loose<IProjectService>());

        var rows = service.GetData(1, new GridDataRequest { NodeId = "_7_Walls_42" }, new List<ModelVersion> { version }).Rows;

        dynamic row = Assert.Single(rows);
        Assert.Equal(("instance", "_7_Walls_42_9", 1), ((string)row.RowType, (string)row.Id, (int)row.tree_level));
    }
}
