/*
 * Each test queues result sets on a FakeConnection with Returns, builds one repository over it,
 * calls one method, and then checks either the returned objects or the SQL and parameters recorded
 * in Commands. Queued entries are handed out strictly in the order commands execute, one entry per
 * command, so the count and order of Returns calls must follow the repository's queries. A command
 * that finds nothing queued reads one empty table. Table declares column names and types only, and
 * rows are then added in that column order.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security;
using System.Security.Claims;
using Assemble.Common.Caching;
using Assemble.Common.Core.Security;
using Assemble.Common.Security;
using Assemble.Data.Interfaces;
using Assemble.Data.Repositories;
using Moq;
using Xunit;

namespace Assemble.Tests.Data;

/// <summary>
/// Repositories run against a connection that answers each command with the next queued result
/// sets (SQL Server can't run here) and records the SQL and parameters it was given.
/// </summary>
public class RepositoryTests
{
    [Fact]
    public void Drive_links_keep_each_instance_id_of_one_source_document()
    {
        // The two link rows share version, source and source document, and differ only in file and
        // instance.
        var links = Table(("VersionId", typeof(int)), ("SourceId", typeof(string)), ("SourceDocumentId", typeof(string)), ("FileId", typeof(string)), ("InstanceId", typeof(string)));
        links.Rows.Add(3, "abc", "doc1", "f1", "i1");
        links.Rows.Add(3, "abc", "doc1", "f2", "i2");
        var files = Table(("FileId", typeof(string)), ("Name", typeof(string)));
        files.Rows.Add("f1", "Spec.pdf");
        files.Rows.Add("f2", "Detail.pdf");
        // The first command receives the links and the second the file names.
        var connection = new FakeConnection().Returns(links).Returns(files);

        var info = new AssembleDriveRepository(connection).GetDriveLinks(7, withMetadata: false);

        // Each link's InstanceIndex must resolve to its own instance, so both i1 and i2 must
        // survive within one source document.
        Assert.Equal(new[] { "i1", "i2" }, info.Links.Select(link => info.Instances[link.InstanceIndex].InstanceId));
    }

    [Fact]
    public void Project_mapping_returns_the_stored_metadata()
    {
        var rows = Table(("Metadata", typeof(string)));
        rows.Rows.Add("{\"folder\":\"42\"}");
        var connection = new FakeConnection().Returns(rows);

        var metadata = new DocumentsRepository(connection).LoadProjectMapping(5);

        // The stored metadata string must come back verbatim.
        Assert.Equal("{\"folder\":\"42\"}", metadata);
    }

    [Fact]
    public async Task Model_origin_saves_a_urn_without_a_version_query()
    {
        // Nothing is queued, so the save's command reads an empty table.
        var connection = new FakeConnection();

        await new CloudPublishRepository(connection).SaveModelOrigin(5, 9, "urn:adsk.wipprod:dm.lineage:abc");

        // Single requires exactly one command, and its baseUrn parameter must carry the given urn
        // unchanged.
        Assert.Equal("urn:adsk.wipprod:dm.lineage:abc", connection.Commands.Single().Parameters["baseUrn"]);
    }

    [Fact]
    public void Depoted_changes_of_another_user_are_not_applied()
    {
        // The changes are owned by users 7 and 8 while the caller's claim is 7, so one of the
        // owners is another user.
        var owners = Table(("UserId", typeof(int)));
        owners.Rows.Add(7);
        owners.Rows.Add(8);
        var connection = new FakeConnection().Returns(owners);
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(AssembleClaimTypes.User.Id, "7") }));
        var repository = new MutableTakeoffPropertyRepository(connection, Mock.Of<IUserRequestContext>(c => c.User == user), Mock.Of<ICacheService>());

        Assert.Throws<SecurityException>(() => repository.ApplyDepotedChanges("mine", "theirs"));
        // The ownership check must fail before any UPDATE Depot statement is issued.
        Assert.DoesNotContain(connection.Commands, command => command.Sql.StartsWith("UPDATE Depot"));
    }

    [Fact]
    public void Detaching_a_document_from_one_instance_filters_on_its_source_id()
    {
        var connection = new FakeConnection();

        new ProjectRepository(connection, Mock.Of<IModelRepository>()).DetachBimDocument(5, 12, "urn:doc");

        // The exact SQL text is compared, so any change of wording, spacing or parameter names
        // fails this test.
        Assert.Equal("delete from ProjectDocuments where project_id = @projectId and source_id = @instanceId and bim_doc_urn = @urn", connection.Commands.Single().Sql);
    }

    [Fact]
    public void Lookup_properties_of_a_project_without_active_versions_get_empty_lists()
    {
        var properties = Table(("Id", typeof(int)), ("Display", typeof(string)), ("ColumnName", typeof(string)), ("Type", typeof(string)), ("IsHidden", typeof(bool)));
        properties.Rows.Add(1, "Finish", "Finish", "textList", false);
        properties.Rows.Add(2, "Zone", "Zone", "textList", false);
        // The second result set is an empty table of schema names, meaning the project has no
        // active versions.
        var connection = new FakeConnection().Returns(properties).Returns(Table(("SchemaName", typeof(string))));

        var result = new ProjectAssemblePropertyRepository(connection).GetPropertiesWithLookupValues(5).ToList();

        Assert.Equal(new[] { "Finish", "Zone" }, result.Select(r => r.Property.ColumnName));
        // Each property still appears, with an empty Values list.
        Assert.All(result, r => Assert.Empty(r.Values));
        // With no schemas there must be no command with blank SQL.
        Assert.DoesNotContain(connection.Commands, command => string.IsNullOrWhiteSpace(command.Sql));
    }

    [Fact]
    public void Effective_toggles_are_read_again_for_another_user()
    {
        // Definition 1 is hidden by default.
        var definitions = Table(("Id", typeof(int)), ("Name", typeof(string)), ("IsVisible", typeof(bool)));
        definitions.Rows.Add(1, "Costs", false);
        var toggles = Table(("Level", typeof(int)), ("Id", typeof(int)), ("VisibilityToggleDefinitionId", typeof(int)), ("IsVisible", typeof(bool)));
        // Clone copies the columns without the rows, so userToggles starts out empty.
        var userToggles = toggles.Clone();
        // A level-2 toggle for definition 1 that turns it on; only the first read receives it.
        userToggles.Rows.Add(2, 9, 1, true);
        // Each ReadEffective call consumes one entry of three result sets, and the second entry
        // has no toggle, so a result reused from user 7 would wrongly report On for user 8.
        var connection = new FakeConnection()
            .Returns(definitions, userToggles, toggles.Clone())
            .Returns(definitions.Copy(), toggles.Clone(), toggles.Clone());
        var repository = new VisibilityToggleRepository(connection);

        Assert.True(repository.ReadEffective(7).Single().IsOn);
        Assert.False(repository.ReadEffective(8).Single().IsOn);
    }

    [Theory]
    [InlineData(null, "urn:from-version", false)]
    [InlineData("urn:cloud", "urn:cloud", false)]
    [InlineData(null, "urn:from-version", true)]
    [InlineData("urn:cloud", "urn:cloud", true)]
    public async Task Model_urn_comes_from_the_active_version_data_only_without_a_cloud_publish_record(string? cloudUrn, string expected, bool async)
    {
        // Model (Id, ActiveVersionId, PublishedUrn), then the version (Id, Data), then the project (Id), split on each Id.
        var rows = Table(("Id", typeof(int)), ("ActiveVersionId", typeof(int)), ("PublishedUrn", typeof(string)), ("ID", typeof(int)), ("Data", typeof(string)), ("iD", typeof(int)));
        // A null cloud urn becomes DBNull, while the version's Data always names urn:from-version.
        rows.Rows.Add(5, 9, (object?)cloudUrn ?? DBNull.Value, 9, "{\"urn\":\"urn:from-version\"}", 2);
        var connection = new FakeConnection().Returns(rows);

        var repository = new ModelRepository(connection, Mock.Of<IModelVersionRepository>());
        // The flag picks FindByIdAsync or FindById, so both paths are checked with the same row.
        var model = async ? (await repository.FindByIdAsync(5))! : repository.FindById(5)!;

        // A cloud urn wins whenever it is present; otherwise the urn comes from the active
        // version's data.
        Assert.Equal(expected, model.PublishedUrn);
    }

    [Fact]
    public void A_stored_view_without_visibility_rules_has_its_legacy_filters_turned_into_rules()
    {
        // The view row (split on the grouping Id), then its selected models; read once by GetView and once by the save.
        DataTable[] View()
        {
            // The rules column holds the JSON text null and the legacy filters hold one Level
            // filter, so the view has filters but no rules.
            var view = Table(("Id", typeof(int)), ("DisciplineId", typeof(int)), ("SerializedVisibilityRules", typeof(string)), ("SerializedAdditionalFilters", typeof(string)), ("ID", typeof(int)));
            view.Rows.Add(5, 1, "null", "[{\"Property\":\"Level\",\"Operator\":\"is\",\"Value\":\"L1\",\"Type\":\"string\"}]", DBNull.Value);
            var models = Table(("Id", typeof(int)), ("SerializedModelFilters", typeof(string)), ("ModelId", typeof(int)));
            // The selected model row links model 3.
            models.Rows.Add(8, "[]", 3);
            return new[] { view, models };
        }
        // The save's update, then the lookup that finds model 3 already linked.
        var connection = new FakeConnection().Returns(View()).Returns(View()).Returns(new DataTable()).Returns(View()[1]);

        // GetView is expected to convert the legacy filters and save the result.
        var result = new FederatedViewRepository(connection).GetView(5);

        var rule = Assert.Single(result.VisibilityRules.Rules);
        // The converted rule keeps the Level property and targets model 3 taken from the selected
        // models.
        Assert.Equal(("Level", (int?)3), (rule.Property, rule.TargetId));
        // The conversion must be written back with an update of FederatedView.
        Assert.Contains(connection.Commands, command => command.Sql.Contains("update FederatedView"));
    }

    private static DataTable Table(params (string Name, Type Type)[] columns)
    {
        var table = new DataTable();
        foreach (var (name, type) in columns)
            table.Columns.Add(name, type);
        return table;
    }

    private sealed class FakeConnection : DbConnection
    {
        /// <summary>
        /// Each entry holds the result sets for one command.
        /// </summary>
        private readonly Queue<DataTable[]> _results = new();
        /// <summary>
        /// SQL text and parameter values in execution order.
        /// </summary>
        public List<(string Sql, Dictionary<string, object> Parameters)> Commands { get; } = new();

        /// <summary>
        /// Returns the connection, so queued entries can be chained in the order they will be
        /// consumed.
        /// </summary>
        public FakeConnection Returns(params DataTable[] resultSets)
        {
            _results.Enqueue(resultSets);
            return this;
        }

        internal DbDataReader Answer(DbCommand command)
        {
            Commands.Add((command.CommandText, command.Parameters.Cast<DbParameter>().ToDictionary(p => p.ParameterName, p => p.Value)));
            // The command is recorded before anything is dequeued; once the queue is empty, each
            // further command reads one empty table instead of throwing.
            return new DataTableReader(_results.Count > 0 ? _results.Dequeue() : new[] { new DataTable() });
        }

        public override string ConnectionString { get; set; } = "";
        public override string Database => "Assemble";
        public override string DataSource => "fake";
        public override string ServerVersion => "16.0";
        /// <summary>
        /// State is always Open and Open and Close do nothing, so no real connection is involved.
        /// </summary>
        public override ConnectionState State => ConnectionState.Open;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        /// <summary>
        /// Every command the repository creates answers through this connection.
        /// </summary>
        protected override DbCommand CreateDbCommand() => new FakeCommand(this);
    }

    private sealed class FakeCommand(FakeConnection connection) : DbCommand
    {
        /// <summary>
        /// The parameters come from a SqlCommand, so the SqlParameter instances made below fit the
        /// collection.
        /// </summary>
        private readonly SqlParameterCollection _parameters = new SqlCommand().Parameters;

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection? DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction? DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();
        /// <summary>
        /// Every execute method goes through Answer, so each consumes exactly one queued entry.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => connection.Answer(this);

        public override int ExecuteNonQuery()
        {
            // The queued entry is consumed and thrown away, and one affected row is always
            // reported.
            using var reader = connection.Answer(this);
            return 1;
        }

        public override object? ExecuteScalar()
        {
            using var reader = connection.Answer(this);
            // Returns the first column of the first row, or null when the result is empty.
            return reader.Read() ? reader.GetValue(0) : null;
        }
    }
}
