using System.Reflection;
using Assemble.Data.Repositories;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Xunit;

namespace Assemble.Tests.Data;

public class TakeoffHierarchyTests
{
    private static DynamicPropertiesObject Row(params (string Name, object Value)[] values)
    {
        var properties = new PropertyCollection();
        foreach (var (name, value) in values)
            properties.Add(new Property(name) { Value = value });
        return new DynamicPropertiesObject { Properties = properties };
    }

    private static DynamicPropertiesObject WallType(long typeId, string typeName) =>
        Row(("Level", "L1"), ("ModelVersionId", 7), ("CategoryName", "Walls"), ("EqualToType", 1), ("TypeId", typeId), ("TypeName", typeName));

    [Fact]
    public void Item_node_ids_carry_the_type_id_so_two_wall_types_stay_apart()
    {
        // The rollup rows by grouping level, as TakeoffRepository reads them from the hierarchy query.
        var query = new Query
        {
            QueryType = QueryType.Hierarchy,
            GroupSpecification = new GroupSpecification { GroupByFieldsAndValues = new List<Tuple<string, string>> { Tuple.Create("Level", (string)null) } }
        };
        var rollups = new Dictionary<int, IList<DynamicPropertiesObject>>
        {
            [0] = new List<DynamicPropertiesObject> { Row(("Level", "L1")) },
            [1] = new List<DynamicPropertiesObject> { WallType(101, "Generic 200"), WallType(102, "Generic 300") }
        };
        var hydrate = typeof(TakeoffRepository).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(m => m.Name == "HydrateTakeoffHierarchy");

        var tree = (IEnumerable<TakeoffBase>)hydrate.Invoke(null, new object[] { query, rollups, query.GroupSpecification, 0, null, null, null, null, null });

        var group = Assert.Single(tree);
        Assert.Equal(new[] { "L1_7_Walls_101", "L1_7_Walls_102" }, group.Children.Select(item => TreeNodeId.GetNodeId(item, TreeNodeId.GetNodeId(group))));
    }
}
