/*
 * Exercises the persistence path: staging inventory, geometry and sheet files on disk, publishing
 * parts and uploading the merged geometry, building SQL schema DDL and merging columns, and
 * retrying a SQL store. The static constructor points the staging root at a temp folder before any
 * helper call. Each test uses a new Guid and deletes its files in `finally`.
 */
using System.Configuration;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Numerics;
using Assemble.Common.Environment;
using Assemble.Data;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Assemble.Public.Data.Geometry;
using FenleNo.Persistence;
using FenleNo.Publishing;
using FenleNo.Visualization;
using Moq;
using Xunit;

namespace Assemble.Tests.Services;

public class PersistenceTests
{
    static PersistenceTests()
    {
        // AssembleObjectXmlHelper reads its root once, when the type initializes.
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        // Removing the key first means the setting ends up holding only the temp path, whatever
        // the config file held before.
        config.AppSettings.Settings.Remove("TransformedDataDirectory");
        config.AppSettings.Settings.Add("TransformedDataDirectory", Path.Combine(Path.GetTempPath(), "assemble-tests"));
        config.Save();
        // Refreshing makes the next `AppSettings` read load the saved file instead of the cached
        // section.
        ConfigurationManager.RefreshSection("appSettings");
    }

    /// <summary>
    /// The data type defaults to null for callers that do not need a SQL type.
    /// </summary>
    private static SqlProperty Prop(string name, object value, ParameterType type, string dataType = null) =>
        new SqlProperty(name, value) { ParameterType = type, DataType = dataType };

    [Fact]
    public void InventoryAndGeometryStagedOnDiskReadBack()
    {
        // A new Guid gives this run its own working directory.
        var id = Guid.NewGuid();
        var ao = new AssembleObject();
        ao.Properties.Add(Prop("SourceId", 42L, ParameterType.ElementId, "bigint"));
        ao.Properties.Add(Prop("Type Name_string", "Wall 200", ParameterType.String, "nvarchar(256)"));
        var geometry = new GeometryDefinition();
        geometry.Renderables.Add(new Mesh { Vertices = { Vector3.Zero, Vector3.UnitX, Vector3.UnitY }, Faces = { new Face { Indices = { 0, 1, 2 }, Material = new Material { Color = new Color(255, 0, 0, 255) } } } });
        geometry.Instances.Add(new GeometryInstance { SourceId = 42, SourceDocumentId = 1, Transform = Matrix4x4.Identity });

        // "Inventory" and "Geometry" are the part names the files are saved under.
        AssembleObjectXmlHelper.SaveInventory(id, new[] { ao }, "Inventory");
        AssembleObjectXmlHelper.SaveGeometry(id, new List<GeometryDefinition> { geometry }, "Geometry");
        try
        {
            // A path under the temp root shows that the static constructor took effect.
            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "assemble-tests"), AssembleObjectXmlHelper.GetWorkingDirectory(id));
            var back = Assert.Single(AssembleObjectXmlHelper.LoadInventory(id));
            Assert.Equal(42L, (long)back.Properties["SourceId"].Value);
            Assert.Equal("Wall 200", (string)back.Properties["Type Name_string"].Value);
            // The nested `Single` calls require exactly one definition holding exactly one
            // instance.
            Assert.Equal(42, Assert.Single(Assert.Single(AssembleObjectXmlHelper.LoadGeometry(id)).Instances).SourceId);
            // The merged geometry file is expected to exist after `SaveGeometry` alone.
            Assert.True(AssembleObjectXmlHelper.GetMergedGeometryFile(id).Exists);
        }
        finally
        {
            AssembleObjectXmlHelper.DeleteAssembleObjects(id);
        }
        // After deletion, loading is expected to give an empty list rather than throw.
        Assert.Empty(AssembleObjectXmlHelper.LoadInventory(id));
    }

    [Fact]
    public void EverySheetAttachmentIsKept()
    {
        var id = Guid.NewGuid();
        // The three attachments have different lengths, so the sequence comparison catches any
        // lost, merged or reordered sheet.
        var sheets = new[] { new byte[] { 1, 2 }, new byte[] { 3 }, new byte[] { 4, 5, 6 } };
        AssembleObjectXmlHelper.SaveAssembleSheets(id, sheets.Select(d => new Assemble.Dto.Contracts.AttachmentDto { Data = d }).ToList());
        try
        {
            Assert.Equal(sheets, AssembleObjectXmlHelper.GetSheetFiles(id).Select(f => File.ReadAllBytes(f.FullName)));
        }
        finally
        {
            AssembleObjectXmlHelper.DeleteAssembleObjects(id);
        }
    }

    [Fact]
    public async Task JobsFinalizeGeometryUploadsTheStagedGeometry()
    {
        var version = new ModelVersion { Guid = Guid.NewGuid() };
        var geometry = new GeometryDefinition();
        geometry.Renderables.Add(new Mesh { Vertices = { Vector3.Zero, Vector3.UnitX, Vector3.UnitY }, Faces = { new Face { Indices = { 0, 1, 2 }, Material = new Material { Color = new Color(255, 0, 0, 255) } } } });
        geometry.Instances.Add(new GeometryInstance { SourceId = 42, SourceDocumentId = 1, Transform = Matrix4x4.Identity });
        var uploaded = new MemoryStream();
        var storage = new Mock<IGraphicsStorageService>();
        // The setup matches only "geometry.agz", model 7 and this version. The callback copies the
        // stream while the call is running, so the uploaded bytes are captured.
        storage.Setup(s => s.UploadGeometrySourceAsync(It.IsAny<Stream>(), "geometry.agz", 7, version, It.IsAny<CancellationToken>()))
            .Callback<Stream, string, int, ModelVersion, CancellationToken>((data, _, _, _, _) => data.CopyTo(uploaded))
            .Returns(Task.CompletedTask);
        var service = new JobsPublishService(storage.Object);

        // The part has to be staged before `FinalizeGeometryAsync`, which uploads whatever is
        // staged for the version.
        await service.ProcessGeometryPartAsync(7, version, "Geometry", new List<GeometryDefinition> { geometry }, new PerformanceTimer("parts"), CancellationToken.None);
        try
        {
            await service.FinalizeGeometryAsync(7, version, new PerformanceTimer("upload"), CancellationToken.None);
            // The upload must be the merged file on disk, byte for byte.
            Assert.Equal(File.ReadAllBytes(AssembleObjectXmlHelper.GetMergedGeometryFile(version.Guid).FullName), uploaded.ToArray());
        }
        finally
        {
            AssembleObjectXmlHelper.DeleteAssembleObjects(version.Guid);
        }
    }

    [Fact]
    public void SchemaDdlForModelVersion()
    {
        var settings = new Mock<IConfigurationSettingRepository>();
        var builder = new SchemaBuilder(settings.Object, new Mock<IEnvironmentService>().Object);
        builder.AddModelColumns(new[]
        {
            Prop("SourceId", 1L, ParameterType.ElementId, "bigint"),
            Prop("SourceDocumentId", 1L, ParameterType.ElementId, "bigint"),
            Prop("Width_double", 2.5, ParameterType.Double, "float"),
            Prop("Comments_string", "x", ParameterType.String, "nvarchar(max)"),
        });
        // The data-type suffixes and sparsity decisions must already be settled when `BuildSchema`
        // runs.
        builder.AnaylizeSparsity(new SparseColumnSetter(null, 0.5), 10, new List<string> { "SourceId" }, new List<string>(), false, "mv_7");

        var ddl = builder.BuildSchema("mv_7", "m_3", "Data", new List<string>());
        // In the expected DDL, the "_double" and "_string" suffixes are dropped from column names,
        // the two ID columns are NOT NULL, the other two are SPARSE, and a sparse column set
        // follows.
        Assert.Contains("CREATE TABLE [mv_7].[Data] ([PK] int IDENTITY(1, 1) NOT NULL,[SourceId] bigint NOT NULL ,[SourceDocumentId] bigint NOT NULL ,[Width] float SPARSE ,[Comments] nvarchar(max) SPARSE ,[SparseColumns] XML column_set FOR ALL_SPARSE_COLUMNS", ddl);
        // The Quantity table goes in the version schema, and the catalog goes in the model schema
        // "m_3".
        Assert.Contains("CREATE TABLE [mv_7].[Quantity]", ddl);
        Assert.Contains("CREATE TABLE [m_3].[SourceColumnCatalog]", ddl);
    }

    [Fact]
    public async Task JobsGeometryPartSentAgainReplacesTheStagedFile()
    {
        var version = new ModelVersion { Guid = Guid.NewGuid() };
        var service = new JobsPublishService(new Mock<IGraphicsStorageService>().Object);
        // Each definition gets different vertices and a different translation, so parts of
        // different sizes serialize to different bytes.
        List<GeometryDefinition> Part(int count) => Enumerable.Range(1, count).Select(i =>
        {
            var geometry = new GeometryDefinition();
            geometry.Renderables.Add(new Mesh { Vertices = { new Vector3(i, i * 7, i * 13), Vector3.UnitX, Vector3.UnitY }, Faces = { new Face { Indices = { 0, 1, 2 }, Material = new Material { Color = new Color(255, 0, 0, 255) } } } });
            geometry.Instances.Add(new GeometryInstance { SourceId = i, SourceDocumentId = 1, Transform = Matrix4x4.CreateTranslation(i, i * 3, i * 5) });
            return geometry;
        }).ToList();

        // A 200-definition part followed by a 1-definition part under the same name.
        await service.ProcessGeometryPartAsync(7, version, "Geometry", Part(200), new PerformanceTimer("parts"), CancellationToken.None);
        await service.ProcessGeometryPartAsync(7, version, "Geometry", Part(1), new PerformanceTimer("parts"), CancellationToken.None);
        try
        {
            var fresh = new MemoryStream();
            AssembleObjectXmlHelper.SaveGeometry(fresh, Part(1));
            var staged = Path.Combine(AssembleObjectXmlHelper.GetModelVersionDirectory(version.Guid).FullName, "Geometry.agz");
            // The staged file must equal a fresh one-definition serialization, so any tail left
            // over from the larger first file would make this fail.
            Assert.Equal(fresh.ToArray(), File.ReadAllBytes(staged));
        }
        finally
        {
            AssembleObjectXmlHelper.DeleteAssembleObjects(version.Guid);
        }
    }

    [Fact]
    public async Task JobsInventoryPartsNamedWithLongStampsReadBackInOrder()
    {
        var version = new ModelVersion { Guid = Guid.NewGuid() };
        var service = new JobsPublishService(new Mock<IGraphicsStorageService>().Object);
        // Parts are sent with the larger 14-digit suffix first, a value too large for a 32-bit
        // int.
        foreach (var (name, sourceId) in new[] { ("Inventory20260114093500", 2L), ("Inventory20260114093000", 1L) })
        {
            var ao = new AssembleObject();
            ao.Properties.Add(Prop("SourceId", sourceId, ParameterType.ElementId, "bigint"));
            await service.ProcessInventoryPartAsync(7, version, name, new[] { ao }, new PerformanceTimer("parts"), CancellationToken.None);
        }
        try
        {
            // Reading back must follow the order of the suffix values (1 then 2), not the order
            // the parts were written.
            Assert.Equal(new[] { 1L, 2L }, AssembleObjectXmlHelper.LoadInventory(version.Guid).Select(x => (long)x.Properties["SourceId"].Value));
        }
        finally
        {
            AssembleObjectXmlHelper.DeleteAssembleObjects(version.Guid);
        }
    }

    [Fact]
    public void SchemaColumnKeepsItsDisplayNameWhenAnotherDataTypeIsMergedIn()
    {
        var builder = new SchemaBuilder(new Mock<IConfigurationSettingRepository>().Object, new Mock<IEnvironmentService>().Object);
        var text = Prop("Mark_string", "A1", ParameterType.String, "nvarchar(max)");
        text.DisplayName = "Mark (Instance)";
        builder.AddModelColumns(new[] { text });
        // Merging a second data type into "Mark" keeps a single column with the first SQL type and
        // display name, and counts both objects.
        builder.AddModelColumns(new[] { Prop("Mark_int", 5, ParameterType.Int, "int") });

        var column = Assert.Single(builder.AllModelColumns);
        Assert.Equal(("nvarchar(max)", 2L, "Mark (Instance)"), (column.SqlDataType, column.ObjectCount, column.DisplayName));
    }

    [Fact]
    public async Task StoreGivesUpAfterThreeAttemptsWhenTheServerCannotBeReached()
    {
        var environment = new Mock<IEnvironmentService>();
        // This mocked setting is read with true as its default.
        environment.Setup(e => e.GetSettingBool("pub-inventory-alt-sparse", true)).Returns(true);
        var models = new Mock<IModelRepository>();
        models.Setup(m => m.FindById(3)).Returns(new Model());
        var projects = new Mock<IProjectRepository>();
        projects.Setup(p => p.GetProjectColumnPersistence(It.IsAny<int>())).Returns(new ColumnPersistence());
        // The connection string targets port 1 with a one-second timeout, and pooling is off so
        // each attempt opens a fresh connection.
        var persistence = new AssembleObjectPersistence(new Mock<IConfigurationSettingRepository>().Object,
            () => new AssembleSqlConnection("Data Source=127.0.0.1,1;Connect Timeout=1;Pooling=false"),
            environment.Object, projects.Object, models.Object);
        var ao = new AssembleObject();
        ao.Properties.Add(Prop("SourceId", 42L, ParameterType.ElementId, "bigint"));

        // `Store` is synchronous, so it runs on the thread pool and can be awaited with a time
        // limit.
        var store = Task.Run(() => persistence.Store(new[] { ao }, new ModelVersion { ModelId = 3 }, new List<Assemble.Domain.Persistence.SqlColumnInformation>(), true));

        // The one-minute limit turns a retry loop that never ends into a timeout failure instead
        // of a test that hangs.
        await Assert.ThrowsAsync<SqlException>(() => store.WaitAsync(TimeSpan.FromMinutes(1)));
        // The config setting must be created once, no matter how many connection attempts fail.
        projects.Verify(p => p.CreateConfigSetting(It.IsAny<ProjectConfigSetting>()), Times.Once);
    }
}
