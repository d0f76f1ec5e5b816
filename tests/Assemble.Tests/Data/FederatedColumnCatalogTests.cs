/*
 * Checks FederatedColumnCatalog over two mock catalogs from DataTestCatalog:
 * GetStringColumnMetadata returns the string columns common to both, while
 * GetUnionedStringColumnMetadata returns every catalog's columns.
 */
using Assemble.Data.Readers;
using Xunit;
using static Assemble.Tests.Data.DataTestCatalog;

namespace Assemble.Tests.Data;

public class FederatedColumnCatalogTests
{
    [Fact]
    public void Union_of_string_columns_after_the_intersection_holds_every_catalog_column()
    {
        var federated = new FederatedColumnCatalog(new[] { Create(7, Text("Level"), Text("Mark")), Create(8, Text("Level"), Text("Room")) });

        var intersected = federated.GetStringColumnMetadata();
        var unioned = federated.GetUnionedStringColumnMetadata();

        Assert.Equal(new[] { "Level" }, intersected.Keys);
        // Keys are sorted before comparing, so the union's own order does not matter.
        Assert.Equal(new[] { "Level", "Mark", "Room" }, unioned.Keys.OrderBy(k => k));
    }
}
