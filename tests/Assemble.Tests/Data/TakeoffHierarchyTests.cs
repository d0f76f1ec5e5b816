/*
 * Calls TakeoffRepository's non-public static HydrateTakeoffHierarchy through reflection with
 * hand-built rollup rows, then checks node ids, breadcrumb expansion and instance grouping in the
 * tree it returns. Row builds a DynamicPropertiesObject from name/value pairs, and WallType and
 * Wall make type and instance rows that share a SourceId. Hierarchy places them at rollup levels 0
 * to 2 under a single Level grouping and passes in the given breadcrumb node paths.
 */
using System.Reflection;
using Assemble.Data.Repositories;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Utility;
using FenleNo;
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

    /// <summary>
    /// Every type row carries level L1, model version 7 and category Walls, which with TypeId make
    /// up its node id, as the first test shows.
    /// </summary>
    private static DynamicPropertiesObject WallType(long typeId, string typeName) =>
        Row(("Level", "L1"), ("ModelVersionId", 7), ("CategoryName", "Walls"), ("EqualToType", 1), ("TypeId", typeId), ("TypeName", typeName), ("SourceId", "w" + typeId));

    // One instance row under each wall type, joined to its type by SourceId.
    private static DynamicPropertiesObject Wall(long typeId) => Row(("Level", "L1"), ("ModelVersionId", 7), ("SourceId", "w" + typeId));

    // GetTakeoffHierarchy's call: the rollup rows by grouping level, as TakeoffRepository reads them from the hierarchy query.
    private static IEnumerable<TakeoffBase> Hierarchy(IList<List<string>> nodepaths, IList<DynamicPropertiesObject> types = null, IList<DynamicPropertiesObject> instances = null)
    {
        var query = new Query
        {
            QueryType = QueryType.Hierarchy,
            GroupSpecification = new GroupSpecification { GroupByFieldsAndValues = new List<Tuple<string, string>> { Tuple.Create("Level", (string)null) } }
        };
        // Keys are rollup depth: 0 holds the group row, 1 the type rows and 2 the instance rows.
        // When no lists are passed, two wall types with one instance each are used.
        var rollups = new Dictionary<int, IList<DynamicPropertiesObject>>
        {
            [0] = new List<DynamicPropertiesObject> { Row(("Level", "L1")) },
            [1] = types ?? new List<DynamicPropertiesObject> { WallType(101, "Generic 200"), WallType(102, "Generic 300") },
            [2] = instances ?? new List<DynamicPropertiesObject> { Wall(101), Wall(102) }
        };
        // Single requires exactly one non-public static method with this name.
        var hydrate = typeof(TakeoffRepository).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(m => m.Name == "HydrateTakeoffHierarchy");
        // Arguments are matched by position, so their order must match the method's parameters;
        // the depth starts at 0.
        return (IEnumerable<TakeoffBase>)hydrate.Invoke(null, new object[] { query, rollups, query.GroupSpecification, 0, null, null, nodepaths, null, null });
    }

    [Fact]
    public void Item_node_ids_carry_the_type_id_so_two_wall_types_stay_apart()
    {
        var tree = Hierarchy(null);

        var group = Assert.Single(tree);
        // Item ids end in the TypeId, so Generic 200 and Generic 300 get ids ending 101 and 102
        // and stay distinct.
        Assert.Equal(new[] { "L1_7_Walls_101", "L1_7_Walls_102" }, group.Children.Select(item => TreeNodeId.GetNodeId(item, TreeNodeId.GetNodeId(group))));
    }

    [Fact]
    public void A_breadcrumb_path_expands_the_item_it_reaches_and_lists_its_instance()
    {
        // The path lists level L1, model version 7, category Walls and type 101, which are the
        // parts of the first item's id.
        var tree = Hierarchy(new List<List<string>> { new() { "L1", "7", "Walls", "101" } });

        var items = Assert.Single(tree).Children.Cast<TakeoffItem>().ToList();
        Assert.Equal(new[] { true, false }, items.Select(item => item.IsExpanded));
        var rows = tree.ToExpando(null, 0, null, null, SortDirection.Asc, _ => new string[0]).Cast<dynamic>();
        // ToExpando flattens the tree in order, so only the expanded first item is followed by its
        // instance row.
        Assert.Equal(new[] { "group", "item", "instance", "item" }, rows.Select(row => (string)row.RowType));
    }

    [Fact]
    public void Instances_without_an_assemble_id_beside_ones_with_it_leave_the_tree_readable()
    {
        static DynamicPropertiesObject WithAssembleId(DynamicPropertiesObject row, long typeId)
        {
            row.Properties.Add(new Property("AssembleId") { Value = "a" + typeId });
            row.Properties.Add(new Property("AssembleTypeId") { Value = typeId });
            return row;
        }

        // Only type 101 and its instance carry AssembleId and AssembleTypeId; type 102 and its
        // instance have neither.
        var tree = Hierarchy(null,
            new List<DynamicPropertiesObject> { WithAssembleId(WallType(101, "Generic 200"), 101), WallType(102, "Generic 300") },
            new List<DynamicPropertiesObject> { WithAssembleId(Wall(101), 101), Wall(102) });

        var items = Assert.Single(tree).Children.Cast<TakeoffItem>().ToList();
        // The item with an AssembleId keeps its one instance, while the other lists none, and the
        // tree still builds.
        Assert.Equal(new[] { 1, 0 }, items.Select(item => item.Children.Count()));
    }
}
