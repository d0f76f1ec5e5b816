/*
 * Creates, alters and deletes the SQL schema for a model version, and loads an inventory of
 * AssembleObject items into that schema. Schema creation and Store both build a SchemaBuilder set
 * to the project's column persistence. They add model columns taken from properties and assemble
 * property columns, then hand the builder to SqlDataLoader. Each database operation opens its own
 * connection from the injected factory and disposes of it at the end. Store gathers columns from
 * the inventory and passes the loading to LoadModelVersionData. That method retries on selected
 * SQL errors, and when the site-wide toggle is on it can switch to maximized row size and record
 * that choice as a per-model setting.
 */
using Assemble.Common.Data;
using Assemble.Common.Environment;
using Assemble.Data;
using Assemble.Data.Interfaces;
using Assemble.Data.Repositories;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Persistence;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Persistence
{
    public class AssembleObjectPersistence : IAssembleObjectPersistence
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        private readonly IConfigurationSettingRepository _configurationSettingRepository;
        private readonly IEnvironmentService _environmentService;
        private readonly IProjectRepository _projectRepository;
        private readonly IModelRepository _modelRepository;
        /// <summary>
        /// Called once per operation, and every caller in this class disposes of the connection it
        /// returns with a using block.
        /// </summary>
        private readonly Func<AssembleSqlConnection> _connectionFactory;
        /// <summary>
        /// This factory is created here rather than injected. ToSqlColumnInformation uses it to
        /// turn each AssembleProperty into column information.
        /// </summary>
        private readonly IProjectAssemblePropertyFactory _projectAssemblyPropertyFactory =
            new ProjectAssemblePropertyFactory();

        /// <summary>
        /// Read once in the constructor from an environment setting, with true as the default. It
        /// decides whether LoadModelVersionData retries SQL errors other than 2714.
        /// </summary>
        public bool MaximizeRowSizeStorageSiteWide { get; private set; }

        private bool GetFeatureToggleConfigValue(string name, bool defaultValue)
        {
            return _environmentService.GetSettingBool(name, defaultValue);
        }

        public AssembleObjectPersistence(IConfigurationSettingRepository configurationSettingRepository,
            Func<AssembleSqlConnection> connectionFactory, IEnvironmentService environmentService,
            IProjectRepository projectRepository, IModelRepository modelRepository)
        {
            // Only the environment service is null-checked, because the constructor uses it at
            // once. The other dependencies are stored as given.
            _environmentService = environmentService ?? throw new ArgumentNullException(nameof(environmentService));
            _configurationSettingRepository = configurationSettingRepository;
            _projectRepository = projectRepository;
            _modelRepository = modelRepository;
            _connectionFactory = connectionFactory;

            MaximizeRowSizeStorageSiteWide = GetFeatureToggleConfigValue("pub-inventory-alt-sparse", true);
        }

        /// <summary>
        /// With no stored setting the result is false. Otherwise the JSON is deserialized into
        /// MaximizeRowSize and its Value is returned. LoadModelVersionData writes settings of this
        /// same type.
        /// </summary>
        private bool CheckModelRowSizeShouldBeMaximized(int projectid, int modelId)
        {
            var config = _projectRepository.GetConfigSettingByType(projectid, modelId, "MaximizeRowSize");
            if (config == null)
            {
                return false;
            }

            var maximizeRowSize = JsonConvert.DeserializeObject<MaximizeRowSize>(config.JsonSetting);
            return maximizeRowSize.Value;
        }

        /// <summary>
        /// Creates a version schema with columns but no rows. The steps run in order on one
        /// connection: begin creating the schema, add TypePK to Quantity, create the sequence if
        /// needed, then finish creating the schema.
        /// </summary>
        public async Task CreateEmptyModelVersionSchemaAsync(ModelVersion modelVersion, PropertyCollection modelVersionProperties,
            IEnumerable<AssembleProperty> assembleProperties, CancellationToken cancellationToken)
        {
            if (modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            if (modelVersion.ModelId == 0)
            {
                throw new ArgumentException("ModelId");
            }

            SchemaBuilder schemaBuilder = new SchemaBuilder(_configurationSettingRepository, _environmentService)
            {
                ColumnPersistence = _projectRepository.GetProjectColumnPersistence(modelVersion.ProjectId)
            };

            // Cast is lazy. It is enumerated by AddModelColumns and again by Any below, and it
            // throws InvalidCastException if any property is not a SqlProperty.
            IEnumerable<SqlProperty> props = modelVersionProperties.Cast<SqlProperty>();
            schemaBuilder.AddModelColumns(props);

            schemaBuilder.AddAssemblePropertyColumns(assembleProperties.Select(ToSqlColumnInformation));

            // The schema name has to be set here because the SQL statements that follow, including
            // AlterQuantityTableAsync and CreateObjectChangeSequencer, build their text from it.
            modelVersion.SchemaName = modelVersion.DefaultSchemaName;

            using (AssembleSqlConnection connection = _connectionFactory())
            {
                await SqlDataLoader.BeginCreateModelVersionSchemaAsync(connection, modelVersion.ProjectId, modelVersion.SchemaName,
                    modelVersion.ModelSchemaName, schemaBuilder, new List<string>(), false, cancellationToken).ConfigureAwait(false);

                await AlterQuantityTableAsync(connection, modelVersion, cancellationToken).ConfigureAwait(false);

                // The sequence is created only when a property named exactly BimOsSequenceNumber
                // is present.
                if (props.Any(prop => prop.Name == "BimOsSequenceNumber"))
                {
                    await CreateObjectChangeSequencer(connection, modelVersion, cancellationToken);
                }

                // The data source is fixed to Revit, and the complete set of model columns the
                // builder has gathered is passed along.
                await SqlDataLoader.FinishCreateModelVersionSchemaAsync(connection, modelVersion, schemaBuilder,
                    schemaBuilder.AllModelColumns, Datasource.Revit, false, null, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DropTreeCodeColumnTable(ModelVersion modelVersion, CancellationToken cancellationToken)
        {
            if (modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            using (AssembleSqlConnection connection = _connectionFactory())
            {
                // The script is a format string, and its {0} placeholder is filled with the
                // version's schema name.
                string sqlScript = string.Format(SchemaBuilder.DropTreeCodeColumnScript(), modelVersion.SchemaName);
                await sqlScript.ExecuteSqlQueriesAsync(connection,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task CreateTreeCodeColumnTable(ModelVersion modelVersion, CancellationToken cancellationToken)
        {
            if (modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            using (AssembleSqlConnection connection = _connectionFactory())
            {
                string sqlScript = string.Format(SchemaBuilder.CreateTreeCodeColumnTableScript(),
                    modelVersion.SchemaName);
                await sqlScript.ExecuteSqlQueriesAsync(connection,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Like creation, deletion requires a nonzero ModelId. The SchemaBuilder here is built
        /// without column persistence.
        /// </summary>
        public async Task DeleteModelVersionSchemaAsync(ModelVersion modelVersion, CancellationToken cancellationToken)
        {
            if (modelVersion == null)
            {
                throw new ArgumentNullException("modelVersion");
            }

            if (modelVersion.ModelId == 0)
            {
                throw new ArgumentException("ModelId");
            }

            using (AssembleSqlConnection connection = _connectionFactory())
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(_configurationSettingRepository, _environmentService);

                await SqlDataLoader.DeleteModelVersionSchemaAsync(connection, modelVersion.SchemaName,
                    schemaBuilder, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Adds an int TypePK column to the Quantity table in the version's schema. It runs between
        /// beginning and finishing schema creation.
        /// </summary>
        private static async Task AlterQuantityTableAsync(AssembleSqlConnection connection, ModelVersion modelVersion,
            CancellationToken cancellationToken)
        {
            string query = $"ALTER TABLE {modelVersion.SchemaName}.Quantity ADD TypePK int";
            await query.ExecuteSqlQueriesAsync(connection, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The sequence is a bigint that starts at 1 and increases by 1, and it is created inside
        /// the version's schema.
        /// </summary>
        private static async Task CreateObjectChangeSequencer(AssembleSqlConnection connection, ModelVersion modelVersion, CancellationToken cancellationToken)
        {
            string query = "CREATE SEQUENCE [" + modelVersion.SchemaName +
                            "].[ObjectChangeSequence] AS bigint START WITH 1 INCREMENT BY 1 CACHE;";
            await query.ExecuteSqlQueriesAsync(connection, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies every field of the property into a data object so the factory can build a typed
        /// project property, then derives the column information from that property.
        /// </summary>
        private SqlColumnInformation ToSqlColumnInformation(AssembleProperty property)
        {
            var assemblyProperty =
                _projectAssemblyPropertyFactory.BuildProperty(new ProjectAssemblePropertyDataObject()
                {
                    Id = property.Id,
                    Display = property.Display,
                    ColumnName = property.ColumnName,
                    Type = property.Type,
                    IsHidden = property.IsHidden,
                    ProjectId = property.ProjectId,
                    DataTreeId = property.DataTreeId,
                    ParentId = property.ParentId,
                    ColumnDefinitionType = property.ColumnDefinitionType,
                    ColumnDefinition = property.ColumnDefinition,
                    ShowInEditPanel = property.ShowInEditPanel,
                    IsStatic = property.IsStatic
                });

            return _projectAssemblyPropertyFactory.BuildColumnInformation(assemblyProperty);
        }

        /// <summary>
        /// The first four properties are added without a Contains check, unlike all the others,
        /// which are added only when missing. Two existing entries are changed in place instead of
        /// being replaced: Type Name_string and Layer_string.
        /// </summary>
        public void AddMandatoryProperties(PropertyCollection properties)
        {
            // Category Id is read-only and defaults to -1, the same -1 used for the source ids of
            // every mandatory property.
            properties.Add(new SqlProperty("Category Id")
            { SqlDataType = "int", ParameterType = ParameterType.Int32, Value = -1, IsAssemble = true, IsReadOnly = true, SourceId = -1, SourceDocumentId = -1, IsType = false });
            properties.Add(new SqlProperty("Spec Category Id")
            { DisplayName = "Specification Category Id", SqlDataType = "int", ParameterType = ParameterType.Int32, IsAssemble = false, SourceId = -1, SourceDocumentId = -1, IsType = false });
            // The Unit Cost column takes its dimension type from the persistence descriptor of
            // Currency.
            string unitCostPersistenceTypeName =
                ProjectAssembleProperty.GetPeristenceDescriptor(typeof(Currency)).TypeName;
            properties.Add(new SqlProperty("Unit Cost")
            {
                DimensionType = unitCostPersistenceTypeName,
                SqlDataType = "float",
                ParameterType = ParameterType.Double,
                IsAssemble = true,
                SourceId = -1,
                SourceDocumentId = -1,
                IsType = false
            });
            // TakeoffQuantity is writable and defaults to the string "Count".
            properties.Add(new SqlProperty("TakeoffQuantity")
            {
                SqlDataType = "nvarchar(128)",
                IsAssemble = true,
                Value = "Count",
                IsReadOnly = false,
                ParameterType = ParameterType.String,
                SourceId = -1,
                SourceDocumentId = -1,
                IsType = false
            });
            if (!properties.Contains("TypePK"))
            {
                properties.Add(new SqlProperty("TypePK")
                {
                    SqlDataType = "int",
                    IsAssemble = true,
                    IsReadOnly = false,
                    ParameterType = ParameterType.Int32,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false
                });
            }
            if (!properties.Contains("TypeId"))
            {
                properties.Add(new SqlProperty("TypeId")
                { SqlDataType = "bigint", IsReadOnly = true, SourceId = -1, SourceDocumentId = -1, IsType = false });
            }
            if (!properties.Contains("Type Name_string"))
            {
                properties.Add(new SqlProperty("Type Name_string")
                { SqlDataType = "nvarchar(384)", ParameterType = ParameterType.String, SourceId = -1, SourceDocumentId = -1, IsType = false });
            }
            else
            {
                // An existing Type Name_string is made writable rather than replaced.
                properties["Type Name_string"].IsReadOnly = false;
            }
            if (!properties.Contains("Family Name_string"))
            {
                properties.Add(new SqlProperty("Family Name_string")
                {
                    SqlDataType = "nvarchar(384)",
                    ParameterType = ParameterType.String,
                    IsReadOnly = true,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false
                });
            }
            if (!properties.Contains("Assembly Code_string"))
            {
                properties.Add(new SqlProperty("Assembly Code_string")
                { SqlDataType = "nvarchar(max)", ParameterType = ParameterType.String, SourceId = -1, SourceDocumentId = -1, IsType = false });
            }
            if (!properties.Contains("Assembly Description_string"))
            {
                properties.Add(new SqlProperty("Assembly Description_string")
                { SqlDataType = "nvarchar(max)", ParameterType = ParameterType.String, SourceId = -1, SourceDocumentId = -1, IsType = false });
            }
            // TryGetPropertyValue hands back an existing layer property so its SQL type can be set
            // below.
            if (!properties.TryGetPropertyValue("Layer_string", out Property layer))
            {
                properties.Add(new SqlProperty("Layer_string")
                {
                    SqlDataType = "nvarchar (128)",
                    ParameterType = ParameterType.String,
                    IsAssemble = false,
                    IsReadOnly = true,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false
                });
            }
            else
            {
                // A layer property that is not a SqlProperty is left unchanged.
                if (layer is SqlProperty sqlLayer)
                {
                    sqlLayer.SqlDataType = "nvarchar (128)";
                }
            }
            if (!properties.Contains("External Reference Name_string"))
            {
                properties.Add(new SqlProperty("External Reference Name_string")
                {
                    SqlDataType = "nvarchar(128)",
                    ParameterType = ParameterType.String,
                    IsAssemble = true,
                    IsReadOnly = true,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false
                });
            }
            if (!properties.Contains("Handle_string"))
            {
                properties.Add(new SqlProperty("Handle_string")
                {
                    SqlDataType = "nvarchar(max)",
                    ParameterType = ParameterType.String,
                    IsAssemble = true,
                    IsReadOnly = true,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false
                });
            }
            if (!properties.Contains("Source Id_elementid"))
            {
                properties.Add(new SqlProperty("Source Id_elementid")
                {
                    SqlDataType = "bigint",
                    ParameterType = ParameterType.ElementId,
                    IsAssemble = true,
                    IsReadOnly = true,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false,
                    Value = -1
                });
            }
            if (!properties.Contains("Source Document Id_elementid"))
            {
                properties.Add(new SqlProperty("Source Document Id_elementid")
                {
                    SqlDataType = "bigint",
                    ParameterType = ParameterType.ElementId,
                    IsAssemble = true,
                    IsReadOnly = true,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false,
                    Value = -1
                });
            }
            if (!properties.Contains("Is Type"))
            {
                properties.Add(new SqlProperty("Is Type")
                {
                    SqlDataType = "bit",
                    ParameterType = ParameterType.Boolean,
                    IsAssemble = true,
                    IsReadOnly = true,
                    SourceId = -1,
                    SourceDocumentId = -1,
                    IsType = false,
                    Value = -1
                });
            }
        }

        /// <summary>
        /// Store the inventory with the specified modelversion schema name, to the database.
        /// </summary>
        /// <param name="conserveMemory">
        /// If true, we're converting the single list to sql inventory at publish,
        /// and want to use less memory </param>
        public void Store(IEnumerable<AssembleObject> inventory, ModelVersion version,
            IEnumerable<SqlColumnInformation> assembleProperties, bool conserveMemory)
        {
            // Only the inventory is null-checked. A null version fails when its ModelId is read.
            if (inventory == null)
            {
                throw new ArgumentNullException(nameof(inventory));
            }

            var invalidItems = false;
            var timer = new Stopwatch();
            timer.Start();

            Logger.LogDebug("Loading ModelVersion from Xml into sql");

            Model model = _modelRepository.FindById(version.ModelId);
            if (model == null)
            {
                throw new InvalidOperationException($"Model '{version.ModelId}' not found");
            }
            // When there is no previous version, an empty schema name is passed on to the loader.
            ModelVersion prevModelVersion = model.GetPreviousModelVersion(version);
            string prevSchemaName = prevModelVersion == null ? string.Empty : prevModelVersion.DefaultSchemaName;

            ColumnPersistence columnPersistence = _projectRepository.GetProjectColumnPersistence(version.ProjectId);
            SchemaBuilder schemaBuilder = new SchemaBuilder(_configurationSettingRepository, _environmentService)
            {
                ColumnPersistence = columnPersistence
            };

            // Single-list mode flattens the properties of every item into one list and adds them
            // in a single call. Setting conserveMemory forces the per-item path, which adds each
            // item's properties separately.
            if (columnPersistence.ProcessPropertiesAsSingleList && !conserveMemory)
            {
                var allModelProperties = inventory.SelectMany(x => x.Properties).Cast<SqlProperty>().ToList();
                if (allModelProperties.Any())
                {
                    schemaBuilder.AddModelColumns(allModelProperties);
                    // In this branch the flag is set only if at least one property exists across
                    // all items.
                    invalidItems = true;
                }
            }
            else
            {
                foreach (AssembleObject item in inventory)
                {
                    schemaBuilder.AddModelColumns(item.Properties.Cast<SqlProperty>());
                    // In this branch the flag is set as soon as one item exists, even if that item
                    // has no properties.
                    invalidItems = true;
                }
            }

            // An inventory with no items, or in single-list mode one with no properties, is logged
            // and rejected with ArgumentException before any SQL runs.
            if (!invalidItems)
            {
                var message =
                    $"The inventory that is attempting to be stored has no items. The publish for project '{version.ProjectName}', model '{version.ModelName}, version '{version.Name}' is aborted.";
                Logger.LogError(message);
                throw new ArgumentException(message, nameof(inventory));
            }

            // Assemble property columns are added after all model columns.
            schemaBuilder.AddAssemblePropertyColumns(assembleProperties);

            // Forces a blocking full collection of generation 2 before the load starts.
            GC.Collect(2, GCCollectionMode.Forced);

            // The schema name is set before loading, because the loader receives this version
            // object.
            version.SchemaName = version.DefaultSchemaName;
            LoadModelVersionData(inventory, version, prevSchemaName, schemaBuilder);

            timer.Stop();
            Logger.LogTrace("Time for moving from xml to sql = {0} (elapsed milliseconds)", timer.ElapsedMilliseconds);
        }

        /// <summary>
        /// Protected virtual, so a subclass can replace how the load is done. There are at most
        /// three attempts on one connection: storeAttemptCount is 1 on the first attempt and 0 once
        /// an attempt succeeds.
        /// </summary>
        protected virtual void LoadModelVersionData(IEnumerable<AssembleObject> inventory, ModelVersion version,
            string prevSchemaName, SchemaBuilder schemaBuilder)
        {
            // The starting value comes from the per-model setting. A retry below may turn it on.
            var maximizeRowSize = CheckModelRowSizeShouldBeMaximized(version.ProjectId, version.ModelId);
            var storeAttemptCount = 1;

            using (AssembleSqlConnection connection = _connectionFactory())
            {
                while (storeAttemptCount > 0)
                {
                    try
                    {
                        // The same inventory and schemaBuilder are passed on every attempt, so a
                        // retry enumerates the inventory again and uses any limits changed below.
                        SqlDataLoader.LoadModelVersionData(connection, inventory, version, prevSchemaName,
                            schemaBuilder, true, maximizeRowSize);
                        storeAttemptCount = 0;
                    }
                    catch (SqlException sqlException)
                    {
                        if (sqlException.Number == 2714) // Table name already exists
                        {
                            // Trace: a 2714 failure on attempts 1 and 2 raises the count to 2 and
                            // then 3, and a third failure at count 3 is rethrown.
                            if (storeAttemptCount < 3)
                            {
                                storeAttemptCount++;
                                Logger.LogInformation(
                                    $"Retrying LoadModelVersionData for model version: {version.Id} Retry count: {storeAttemptCount}");
                            }
                            else
                            {
                                throw;
                            }
                        }
                        else if (MaximizeRowSizeStorageSiteWide)
                        {
                            // Any SQL error other than 2714 is retried here while the site-wide
                            // toggle is on, within the same three attempts, and rethrown otherwise.
                            // The first such failure only switches on maximized row size and
                            // stores the per-model setting.
                            if (storeAttemptCount >= 3)
                            {
                                throw;
                            }

                            // When the model already had maximized row size, this step is skipped
                            // and only the limits and the count move on.
                            if (!maximizeRowSize)
                            {
                                maximizeRowSize = true;

                                var maximizeRowSizeSetting = _projectRepository.GetConfigSettingByType(
                                    projectId: version.ProjectId,
                                    modelId: version.ModelId,
                                    type: "MaximizeRowSize"
                                );
                                // A setting is created only when none exists, so an existing
                                // MaximizeRowSize setting, even one holding false, is left
                                // unchanged.
                                if (maximizeRowSizeSetting == null)
                                {
                                    var setting = new ProjectConfigSetting
                                    {
                                        ProjectId = version.ProjectId,
                                        ModelId = version.ModelId,
                                        SettingType = "MaximizeRowSize",
                                        JsonSetting = JsonConvert.SerializeObject(new MaximizeRowSize(true))
                                    };
                                    _projectRepository.CreateConfigSetting(setting);
                                }
                            }

                            // From the second attempt on, a retry lowers both non-sparse column
                            // limits by 50, so a limit of N becomes N-50.
                            if (storeAttemptCount > 1)
                            {
                                // Within three attempts this runs at most once, on a failure at
                                // count 2, because a failure at count 3 is rethrown before
                                // reaching it.
                                schemaBuilder._dataNonSparseColumnLimit -= 50;
                                schemaBuilder._quantityNonSparseColumnLimit -= 50;
                            }

                            // The loop exits only through success, which sets the count to 0, or
                            // through a rethrow.
                            storeAttemptCount++;
                        }
                        else
                        {
                            // When the site-wide toggle is off, any SQL error other than 2714 is
                            // rethrown at once without a retry.
                            throw;
                        }
                    }
                }
            }
        }
    }
}
