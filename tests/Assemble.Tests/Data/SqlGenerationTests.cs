/*
 * Builds SQL text through SqlQueryVisitor and the SQL Server schema and insert builders, then
 * checks fragments of that text with substring asserts; nothing is run against a database. Each
 * test makes a column catalog with the Create, Text and Quantity helpers and sets the query fields
 * that choose a branch: QueryType, IsComparison, WithInstances, AdditionalColumns or the curtain
 * wall switch. The expected fragments are exact, so spacing, casing, brackets and
 * Environment.NewLine breaks in the generated SQL are all part of what is checked.
 * SqlAggregationTests reuses one query shape across three query types to pin the aggregate
 * expression written for each column rule.
 */
using Assemble.Data.Readers;
using Assemble.Data.SqlBuilder;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Xunit;
using static Assemble.Tests.Data.DataTestCatalog;

namespace Assemble.Tests.Data;

public class SqlGenerationTests
{
    /// <summary>
    /// Turns (field, value) pairs into the tuple list that GroupSpecification holds. A null value
    /// groups on the field, while the comparison test shows that a value such as L'1 also adds an
    /// AND filter on that field. With no pairs the list is empty.
    /// </summary>
    private static GroupSpecification GroupBy(params (string Field, string Value)[] fields) =>
        new() { GroupByFieldsAndValues = fields.Select(f => Tuple.Create(f.Field, f.Value)).ToList() };

    [Fact]
    public void Takeoff_hierarchy_rolls_instances_up_to_types_and_groups()
    {
        var catalog = Create(7, Text("Level"), Quantity("Length"));
        // Grouping on Level with a null value means no single level is filtered out.
        var query = new Query { QueryType = QueryType.Hierarchy, GroupSpecification = GroupBy(("Level", null)), WithInstances = true };

        var sql = SqlQueryVisitor.Write(query, catalog);

        Assert.Contains("FROM [ModelVersion7].[Data] as D", sql);
        Assert.Contains("INNER JOIN [ModelVersion7].[Quantity] as Q on D.PK = Q.PK", sql);
        // The model name reaches the SQL as an N'' literal with its apostrophe doubled.
        Assert.Contains("N'Tower''s model' as [AssembleModelName]", sql);
        // The group field is compared case-sensitively through the Collate clause, and ROLLUP then
        // adds subtotal rows for level, category, type and instance in that order.
        Assert.Contains("GROUP BY Rollup(D.[Level] Collate SQL_Latin1_General_CP1_CS_AS,  D.[CategoryName], D.AssembleTypeId, D.AssembleId )", sql);
        // GROUPING(...)=1 is true on the rollup rows where the type column was folded away, which
        // are the group-level rows.
        Assert.Contains("WHEN (GROUPING(D.AssembleTypeId)=1) THEN  0", sql);
        // TakeoffRepository.GetInstances strips exactly this fragment to keep only the lowest level.
        Assert.Contains("select * from groups" + Environment.NewLine + "UNION ALL" + Environment.NewLine + "select * from typesAndInstances", sql);
    }

    [Fact]
    public void Comparison_joins_both_versions_and_computes_the_variance()
    {
        var primary = Create(7, Text("Level"), Quantity("Length"));
        var secondary = Create(8, Text("Level"), Quantity("Length"));
        // The value L'1 holds an apostrophe so that its escaping can be seen in the SQL of both
        // versions.
        var query = new Query { QueryType = QueryType.Items, IsComparison = true, GroupSpecification = GroupBy(("Level", "L'1")) };

        var sql = SqlQueryVisitor.Write(query, primary, secondary);

        // The comparison SQL opens with the common table expression that reads the primary
        // version.
        Assert.StartsWith("With Primary_CTE", sql);
        Assert.Contains("FROM [ModelVersion7].[Data] as D", sql);
        Assert.Contains("FROM [ModelVersion8].[Data] as D", sql);
        Assert.Contains("A.SourceId as PrimaryId, B.SourceId as SecondaryId,", sql);
        // Rows pair on SourceId, and a null id is read as 0 on both sides so that such rows can
        // still meet.
        Assert.Contains(") as B on ISNULL(A.SourceId, 0) = ISNULL(B.SourceId,0)", sql);
        Assert.Contains("Variance = CASE WHEN [PrimaryTakeoffQuantity] is not null", sql);
        // The group value is escaped on both sides.
        Assert.Equal(2, sql.Split("AND D.[Level] = 'L''1'").Length - 1);
    }

    [Fact]
    public void Comparison_matches_a_quantity_when_the_other_version_shows_two_under_its_display_name()
    {
        var primary = Create(7, Text("Level"), Quantity("Length"));
        var secondLength = Quantity("Length 2");
        // Both secondary quantities now show under the display name Length.
        secondLength.Display = "Length";
        var secondary = Create(8, Text("Level"), Quantity("Length"), secondLength);
        var query = new Query { QueryType = QueryType.Items, IsComparison = true, GroupSpecification = GroupBy(("Level", null)) };

        SqlQueryVisitor.Write(query, primary, secondary);

        // Write fills SecondaryQuantityMap on the query itself, and the primary's Length must map
        // to the secondary's own Length column rather than to Length 2.
        Assert.Equal("Length", query.SecondaryQuantityMap["Length"]);
    }

    [Fact]
    public void Edit_updates_the_chosen_instances_with_an_escaped_value()
    {
        var catalog = Create(7, Text("Mark"), Quantity("Length"));
        // An empty GroupBy gives no group filter, and the version id and catalog travel on the
        // EditQuery itself.
        var query = new EditQuery { ModelVersionId = 7, ModelVersionColumnCatalog = catalog, QueryType = QueryType.MutableUpdate, GroupSpecification = GroupBy() };
        // The value holds an apostrophe so that escaping can be seen in the SET clause.
        var update = new MutableTakeoffValue(new MutableTakeoffProperty { Name = "Mark", DataType = "string", Context = "instance" }) { Value = "A'1" };

        var sql = SqlQueryVisitor.Write(query, new[] { update }, catalog);

        Assert.Contains("insert into @updates", sql);
        // The version id 7 is written into the SQL as a literal, not passed as a parameter.
        Assert.Contains("SELECT 7 as VersionId, D.SourceId as Id, D.TypeId as TypeId, D.CategoryId", sql);
        Assert.Contains("SET" + Environment.NewLine + "D.[Mark] = N'A''1'", sql);
        Assert.Contains("inner join @updates as ids on ids.Id = D.SourceId", sql);
        // TrimEnd drops trailing whitespace so EndsWith can check the last statement.
        Assert.EndsWith("Select * from @updated", sql.TrimEnd());
    }

    [Fact]
    public void Schema_ddl_alters_the_data_table_and_drops_a_schema()
    {
        var version = new ModelVersion { Id = 7, SchemaName = "ModelVersion7" };
        var added = Text("Fire Rating");
        // Only this added column gets a type definition; the ADD assert stops before the type
        // text.
        added.DataTypeDefinition = "nvarchar(100)";

        // The first array holds the columns to add and the second the columns to drop.
        var alter = PropertyDefinitionBuilder.Create(DatabaseType.SqlServer).BuildAlterTableCommands(version, new[] { added }, new[] { Text("Old") });
        var drop = SchemaBuilder.Create(DatabaseType.SqlServer).DropSchema("Model'7");

        // The names to drop go into a quoted IN list compared with col.name.
        Assert.Contains("AND col.name IN ('Old')", alter);
        Assert.Contains("ALTER TABLE [ModelVersion7].[Data] ADD [Fire Rating] ", alter);
        Assert.EndsWith("DROP COLUMN [Old]", alter.TrimEnd());
        // The schema name is quoted with a doubled apostrophe inside SCHEMA_ID('...'), but it
        // stands bare inside brackets in DROP SCHEMA.
        Assert.Contains("WHERE SCHEMA_ID = SCHEMA_ID('Model''7')", drop);
        Assert.Contains("DROP SCHEMA [Model'7]", drop);
    }

    [Fact]
    public void Schema_ddl_drops_removed_columns_in_an_alter_statement_of_their_own()
    {
        var version = new ModelVersion { Id = 7, SchemaName = "ModelVersion7" };

        var alter = PropertyDefinitionBuilder.Create(DatabaseType.SqlServer).BuildAlterTableCommands(version, new[] { Text("Fire Rating") }, new[] { Text("Old") });

        // The ADD must end in NULL, and the drop must start a new ALTER TABLE after a single
        // space.
        Assert.Contains("NULL ALTER TABLE [ModelVersion7].[Data] DROP COLUMN [Old]", alter);
    }

    [Fact]
    public void Object_insert_sends_values_as_parameters_into_data_and_quantity()
    {
        var version = new ModelVersion { Id = 7, SchemaName = "ModelVersion7" };

        // The out dictionary maps each column to the name of the SQL parameter used in the values
        // lists.
        var sql = ObjectModificationBuilder.Create(DatabaseType.SqlServer)
            .BuildInsertCommand(version, new LightweightPropertyMetadata[] { Text("Name"), Quantity("Area") }, out var parameters);

        // Only the text column Name goes into Data. SourceId comes from the schema's sequence, and
        // the new PK and SourceId are captured into @insertedids.
        Assert.Contains("insert into [ModelVersion7].[Data] ([TypePK],SourceId,[Name]) output inserted.[PK], inserted.[SourceId] into @insertedids ([PK], [SourceId]) values (@typepk,NEXT VALUE FOR [ModelVersion7].SourceIdSequence,@name);", sql);
        // The quantity Area goes into the Quantity table, keyed by @pk and by the SourceId that
        // was just inserted.
        Assert.Contains("insert into [ModelVersion7].[Quantity] ([PK],[TypePK],SourceId,[Area]) values (@pk,@typepk,@insertedSourceId,@area);", sql);
        // Here the parameter names are the column names in lower case.
        Assert.Equal(new Dictionary<string, string> { ["Name"] = "name", ["Area"] = "area" }, parameters);
    }

    [Fact]
    public void Instance_comparison_pairs_on_the_source_id_and_pads_a_column_only_the_primary_has()
    {
        // Depth is a numeric column that is not a quantity, and only the primary catalog has it.
        var depth = new PropertyMetadata { PropertyName = "Depth", ColumnName = "Depth", Display = "Depth", DataType = "numeric", AggregationRule = AggregationRule.Numeric };
        var primary = Create(7, Text("Level"), Quantity("Length"), depth);
        // Stubs the mocked primary catalog so that Depth comes back as scoped non-quantity numeric
        // data for any set of names.
        Moq.Mock.Get(primary).Setup(c => c.ScopedNonQuantityNumericData(Moq.It.IsAny<IEnumerable<string>>())).Returns(new Dictionary<string, PropertyMetadata> { ["Depth"] = depth });
        var secondary = Create(8, Text("Level"), Quantity("Length"));
        var query = new Query { QueryType = QueryType.Instances, IsComparison = true, GroupSpecification = GroupBy(("Level", null)), AdditionalColumns = new List<string> { "Depth" } };

        var sql = SqlQueryVisitor.Write(query, primary, secondary);

        // Cuts out the text from Secondary_Instances up to Secondary_CTE, which is the part that
        // reads the secondary version.
        var secondaryInstances = sql.Substring(sql.IndexOf("Secondary_Instances", StringComparison.Ordinal), sql.IndexOf("Secondary_CTE", StringComparison.Ordinal) - sql.IndexOf("Secondary_Instances", StringComparison.Ordinal));
        // Once the padding expression is removed, no other [Depth] reference may remain in the
        // secondary part.
        Assert.DoesNotContain("[Depth]", secondaryInstances.Replace("CAST(Null as float) as [Depth]", ""));
        // The secondary is padded with a typed null and a zero type-scope flag so that both sides
        // expose the same columns.
        Assert.Contains("CAST(Null as float) as [Depth], [Depth_TypeScope] = 0", secondaryInstances);
        Assert.Contains("B.[Depth] as [Secondary_Depth]", sql);
        Assert.Contains("Secondary_Instances as B on  A.SourceId = B.SourceId", sql);
    }

    [Fact]
    public void Instances_select_the_external_id_once_when_it_is_an_additional_column()
    {
        var catalog = Create(7, Text("Level"), Text("ExternalId"));
        var query = new Query { QueryType = QueryType.Instances, GroupSpecification = GroupBy(("Level", null)), AdditionalColumns = new List<string> { "ExternalId" } };

        var sql = SqlQueryVisitor.Write(query, catalog);

        // ExternalId is both a catalog column and an additional column. It must be selected once
        // as a bracketed alias and never also as bare D.ExternalId.
        Assert.Contains("D.[ExternalId] as [ExternalId]", sql);
        Assert.DoesNotContain("D.ExternalId,", sql);
    }

    [Fact]
    public void Federated_element_selections_keep_the_elements_of_every_source_document()
    {
        var version = new ModelVersion { Id = 7, SchemaName = "ModelVersion7" };
        // The merged catalog carries a SourceDocumentId column, and the last assert checks that
        // this column stays out of the SQL.
        var merged = Create(7, Text("Name"), new PropertyMetadata { PropertyName = "SourceDocumentId", ColumnName = "SourceDocumentId", DataType = "bigint" });

        // One version is paired with an empty EditQuery, and Rooms is matched as an N'' literal on
        // C.Name.
        var sql = SqlQueryVisitor.GetFederatedElementSelectionsSql(new Dictionary<ModelVersion, EditQuery> { [version] = new EditQuery() }, new FederatedColumnCatalog(new[] { merged }), "Rooms");

        Assert.Contains("FROM [ModelVersion7].Data as D", sql);
        Assert.Contains("C.Name = N'Rooms'", sql);
        Assert.DoesNotContain("SourceDocumentId", sql);
    }

    [Fact]
    public void Element_set_join_matches_any_of_several_sets()
    {
        var sets = new[] { Guid.NewGuid(), Guid.NewGuid() };
        // One Equals rule on the instance-set property holds both guids as separate conditions.
        var rule = new Rule(InstanceRule.InstanceSetProperty, PropertyType.String, sets.Select(g => new Condition(Operator.Equals, g.ToString())).ToArray());

        var sql = SqlQueryVisitor.GetInstancesSetJoinSql(new Query { RuleSet = new RuleSet { Rules = new List<Rule> { rule } } }, Create(7, Text("Level")));

        // Both guids land in one IN list, so an instance in either set matches.
        Assert.Contains($"i.InstanceSetId in (SELECT Id FROM dbo.InstanceSet WHERE [Guid] in ('{sets[0]}', '{sets[1]}'))", sql);
    }

    [Fact]
    public void Ghost_filters_follow_the_catalog_columns_and_the_curtain_wall_switch()
    {
        var catalog = Create(7, Text("Level"), Quantity("Height"), Quantity("Width"));
        var query = new Query { QueryType = QueryType.Hierarchy, GroupSpecification = GroupBy(("Level", null)) };

        var filtered = SqlQueryVisitor.Write(query, catalog);
        // The same query object is written again with only the switch changed.
        query.TurnOffCurtainWallGhostFilter = true;
        var unfiltered = SqlQueryVisitor.Write(query, catalog);

        // With the switch off, the filter lists Doors and Windows and applies only to rows that
        // are not types.
        Assert.Contains("in ('Doors','Windows') AND D.IsType = 0", filtered);
        Assert.DoesNotContain("'Doors'", unfiltered);
        // The trusses filter is absent for this catalog, which has only Level, Height and Width.
        Assert.DoesNotContain("Structural Trusses", filtered);
    }
}

/// <summary>
/// Asks for the same three additional columns under different query types and checks the aggregate
/// that each column's AggregationRule produces.
/// </summary>
public class SqlAggregationTests
{
    /// <summary>
    /// Every query groups on Level and requests Mark, Area and Perimeter as additional columns.
    /// </summary>
    private static Query QueryOf(QueryType type) => new()
    {
        QueryType = type,
        GroupSpecification = new GroupSpecification { GroupByFieldsAndValues = new List<Tuple<string, string>> { Tuple.Create("Level", (string)null) } },
        AdditionalColumns = new List<string> { "Mark", "Area", "Perimeter" }
    };

    [Fact]
    public void Hierarchy_items_aggregate_each_column_by_its_scoped_rule()
    {
        var mark = Text("Mark");
        mark.AggregationRule = AggregationRule.Max;
        var area = Quantity("Area");
        area.AggregationRule = AggregationRule.Sum;
        var perimeter = Quantity("Perimeter");
        perimeter.AggregationRule = AggregationRule.Exclusive;

        var sql = SqlQueryVisitor.Write(QueryOf(QueryType.Hierarchy), Create(7, Text("Level"), mark, area, perimeter));

        // Max on text returns the single value when Min and Max agree, with nulls read as '', and
        // otherwise returns the '<MultipleValues>' marker.
        Assert.Contains("[Mark] = CASE WHEN Min(ISNULL(D.[Mark], '')) = Max(ISNULL(D.[Mark], '')) THEN Max(D.[Mark]) ELSE '<MultipleValues>' END,", sql);
        // Sum is null on rows whose AssembleTypeId is null, and its type-scope flag is fixed at 0.
        Assert.Contains("[Area] = CASE WHEN D.AssembleTypeId IS NULL THEN NULL ELSE Sum(D.[Area]) END, [Area_TypeScope] = 0,", sql);
        // Exclusive returns the shared value when all values agree, with nulls read as 0, and
        // otherwise returns -2147483648.
        Assert.Contains("[Perimeter] = CASE WHEN D.AssembleTypeId IS NULL THEN NULL WHEN Min(ISNULL(D.[Perimeter], 0)) = Max(ISNULL(D.[Perimeter], 0)) THEN Max(D.[Perimeter]) ELSE -2147483648 END", sql);
        // The flag is 1 only on rows with a positive type id whose instance values all match each
        // other and also match the type's own T.[Perimeter].
        Assert.Contains("[Perimeter_TypeScope] = CASE WHEN D.AssembleTypeId > 0 AND Max(D.[Perimeter]) = Min(D.[Perimeter]) AND Min(D.[Perimeter]) = Max(T.[Perimeter]) THEN 1 ELSE 0 END", sql);
    }

    [Fact]
    public void Group_by_sums_quantities_and_marks_mixed_text()
    {
        // Mark and Perimeter keep the aggregation rule that the catalog helper sets by default.
        var sql = SqlQueryVisitor.Write(QueryOf(QueryType.GroupBy), Create(7, Text("Level"), Text("Mark"), Quantity("Area"), Quantity("Perimeter")));

        // The inner select keeps a Min and a Max of each text column per row group and sums the
        // quantities.
        Assert.Contains("Min(ISNULL([Mark], '')) as [MinMark], Max(ISNULL([Mark], '')) as [MaxMark], Sum(D.[Area]) as [Area]", sql);
        // The outer select compares those Min and Max values across groups and sums the already
        // summed quantities.
        Assert.Contains("[Mark] = CASE WHEN Min([MinMark]) = Max([MaxMark]) THEN Max([MaxMark]) ELSE '<MultipleValues>' END, Sum([Area]) as [Area]", sql);
    }

    [Fact]
    public void Group_by_without_a_data_tree_opens_its_with_list_at_detail_cte()
    {
        var sql = SqlQueryVisitor.Write(QueryOf(QueryType.GroupBy), Create(7, Text("Level"), Quantity("Area")));

        Assert.Contains("With Detail_CTE AS", sql);
        // Guards against the WITH keyword running straight into the CTE name when no data tree
        // comes first.
        Assert.DoesNotContain("WithDetail_CTE", sql);
    }
}
