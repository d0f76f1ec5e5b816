/*
 * Tests the SQL that MicroOrm.Dapper.Repositories' SqlGenerator writes for the domain entities.
 * They check that values travel as parameters, that identity and unmapped columns are left out,
 * and how LINQ predicates become T-SQL. Each test makes a generator for one entity type and
 * asserts on the Sql text and Param dictionary of the query it returns.
 */
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using Xunit;

namespace Assemble.Tests.Data;

public class MicroOrmSqlGeneratorTests
{
    [Fact]
    public void Find_puts_the_predicate_value_in_a_parameter()
    {
        // The quote would break the statement if it were inlined, so the test proves the value is
        // only bound as @p0.
        var key = "Publisher'Key";

        var query = new SqlGenerator<ConfigurationSetting>().GetSelectFirst(x => x.SettingKey == key);

        Assert.StartsWith("SELECT TOP 1 ", query.Sql);
        Assert.EndsWith(" FROM [ConfigurationSetting] WHERE [SettingKey] = @p0", query.Sql);
        Assert.Equal(key, query.Param["p0"]);
    }

    [Fact]
    public void Insert_leaves_out_the_identity_and_reads_it_back()
    {
        var query = new SqlGenerator<NullSourceType>().GetInsert(new NullSourceType { Id = 5, Name = "Rooms" });

        // Id 5 is left out of the insert, and the new identity is read back with SCOPE_IDENTITY.
        Assert.Equal("INSERT INTO [NullSourceType] ([Name]) VALUES (@Name) SELECT SCOPE_IDENTITY() AS [Id]", query.Sql);
        Assert.Equal(new Dictionary<string, object> { ["Name"] = "Rooms" }, query.Param);
    }

    [Fact]
    public void Update_skips_ignored_and_unmapped_columns_and_keys_on_the_id()
    {
        var query = new SqlGenerator<Model>().GetUpdate(new Model { Id = 3, Name = "Tower", HasVersions = true });

        Assert.StartsWith("UPDATE [Model] SET ", query.Sql);
        Assert.EndsWith(" WHERE [Id] = @Id", query.Sql);
        Assert.Contains("[Name] = @Name", query.Sql);
        // Neither HasVersions nor ModelVersions reaches the SET list, and Id is used only in the
        // WHERE clause.
        Assert.DoesNotContain("HasVersions", query.Sql);
        Assert.DoesNotContain("ModelVersions", query.Sql);
        Assert.Equal(3, query.Param["Id"]);
    }

    [Fact]
    public void Table_attribute_names_the_table()
    {
        Assert.Equal("[User]", new SqlGenerator<User>().TableName);
    }

    [Fact]
    public void Predicates_translate_nulls_flags_lists_patterns_and_case()
    {
        var generator = new SqlGenerator<ConfigurationSetting>();
        // Returns the text after " WHERE " (7 characters long) and hands back that query's
        // parameters.
        string Where(System.Linq.Expressions.Expression<Func<ConfigurationSetting, bool>> predicate, out IDictionary<string, object> param)
        {
            var query = generator.GetSelectAll(predicate);
            param = query.Param;
            return query.Sql.Substring(query.Sql.IndexOf(" WHERE ", StringComparison.Ordinal) + 7);
        }
        var keys = new List<string> { "a", "b" };
        var name = "MiXed";

        Assert.Equal("[Value] IS NULL", Where(x => x.Value == null, out _));
        // Bool members compare to 1 or 0, and != null becomes IS NOT NULL.
        Assert.Equal("([ClientVisible] = 1 AND [Value] IS NOT NULL)", Where(x => x.ClientVisible && x.Value != null, out _));
        // The constant-first comparison 10 < x.Id is turned around into [Id] > @p0.
        Assert.Equal("([ClientVisible] = 0 OR [Id] > @p0)", Where(x => !x.ClientVisible || 10 < x.Id, out var flagParam));
        Assert.Equal(10, flagParam["p0"]);
        // Contains on a captured list becomes IN with the whole list bound as one parameter, which
        // Dapper expands into its items.
        Assert.Equal("[SettingKey] IN @p0", Where(x => keys.Contains(x.SettingKey), out var listParam));
        Assert.Equal(keys, listParam["p0"]);
        Assert.Equal("[SettingKey] LIKE @p0", Where(x => x.SettingKey.StartsWith("50%_[x]"), out var likeParam));
        // StartsWith wraps each %, _ and [ in brackets so they match literally, then appends a
        // trailing % wildcard.
        Assert.Equal("50[%][_][[]x]%", likeParam["p0"]);
        Assert.Equal("LOWER([SettingKey]) = @p0", Where(x => x.SettingKey.ToLowerInvariant() == name.ToLowerInvariant(), out var caseParam));
        // The column side becomes LOWER(...), and the captured value is lowered before binding, so
        // "MiXed" becomes "mixed".
        Assert.Equal("mixed", caseParam["p0"]);
    }
}
