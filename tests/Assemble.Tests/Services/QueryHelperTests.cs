/*
 * Checks that QueryHelper builds edit queries whose child query types follow the depth of each
 * selected row, in both its synchronous and asynchronous forms. Every dependency apart from the
 * grouping service is a mock whose members return empty values, so only the request, the grouping
 * and the version shape the result.
 */
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Details;
using FenleNo;
using FenleNo.Interfaces;
using Moq;
using Xunit;
using static Assemble.Tests.Services.Mocks;

namespace Assemble.Tests.Services;

public class QueryHelperTests
{
    [Fact]
    public async Task EditQueriesFollowTheSelectedGroupTypeAndInstanceRows()
    {
        var version = new ModelVersion { Id = 7, ProjectId = 1, ModelDatasource = Datasource.Revit };
        var groupings = new Mock<ITakeoffGroupingService>();
        var grouping = new TakeoffGrouping();
        grouping.SetFieldList(new[] { "Level" });
        groupings.Setup(g => g.FindById(5)).Returns(grouping);
        // Both lookups return grouping 5, so each form finds the same one-field grouping.
        groupings.Setup(g => g.FindByIdAsync(5)).ReturnsAsync(grouping);
        // Each row id extends its parent by underscore segments, and the matching levels 0, 1 and
        // 2 give one row per depth.
        var request = new DetailsRequest { GroupingId = 5, SelectedRowIds = new() { "L1", "L1_7_Walls_42", "L1_7_Walls_42_9" }, SelectedRowLevels = new() { 0, 1, 2 } };
        var catalog = new FederatedColumnCatalog(new[] { Loose<IModelVersionColumnCatalog>() });
        var versions = new List<ModelVersion> { version };

        var edit = QueryHelper.GetEditQueries(request, versions, catalog, Loose<ITakeoffQueryService>(), groupings.Object, Loose<IAssemblyCodeService>(), Loose<IUnitService>());
        var domainEdit = await QueryHelper.GetEditQueriesAsync(request, null, null, versions, catalog, groupings.Object, Loose<IAssemblyCodeService>(), Loose<IUnitService>());

        // Level 0 maps to a feature grouping, level 1 to a category grouping and level 2 to an
        // instance grouping.
        var expected = new[] { QueryType.FeatureGrouping, QueryType.CategoryGrouping, QueryType.InstanceGrouping };
        Assert.Equal(expected, edit[version].ChildQueries.Select(q => q.QueryType));
        Assert.Equal(expected, domainEdit[version].ChildQueries.Select(q => q.QueryType));
    }
}
