/*
 * Loads, once per instance, the property column descriptors for one model version with a single
 * union query over the schema's ColumnCatalog table and the project-level
 * AssemblePropertyColumnCatalog table. Before building that query it works out whether two
 * optional columns exist on the schema's ColumnCatalog. It asks the cache first, falls back to
 * sys.columns, and then stores the answer in the cache. The SQL text is filled from an ordered
 * list of fragments whose positions must match the numbered placeholders. Callers must await
 * EnsureMetadataLoadedAsync before reading Metadata, which stays null until a load succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Caching;
using Assemble.Data.Repositories;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Readers
{
    public class LightweightModelVersionColumnCatalog : ILightweightModelVersionColumnCatalog
    {
        private readonly AssembleSqlConnection _connection;
        private readonly long _modelVersionId;
        private readonly Guid _modelVersionGuid;
        /// <summary>
        /// When null, the catalog query finds the project through a subselect on ModelVersion and
        /// Model instead of a direct parameter.
        /// </summary>
        private readonly long? _projectId;
        private readonly string _schemaName;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Null means not loaded yet; it is only assigned after a complete, successful read.
        /// </summary>
        private List<LightweightPropertyMetadata> _metadata;
        /// <summary>
        /// Static, so every instance shares one factory.
        /// </summary>
        private static readonly ProjectAssemblePropertyFactory _projectPropertyFactory = new ProjectAssemblePropertyFactory();

        /// <summary>
        /// {0} receives the object name parameter and {1} the list of candidate column names; only
        /// the names that actually exist come back.
        /// </summary>
        private const string CheckColumnsExistSql = @"select name from sys.columns where object_id = OBJECT_ID({0}) and name in ({1})";

        /// <summary>
        /// {0} is the quoted schema, {1} the project id expression, {2}/{3} the DataTypeDefinition
        /// fragment for each branch and {4}/{5} the IsUnique fragment. The literal fifth column
        /// tags the row source (0 schema, 1 project). Both UNION ALL branches need the same column
        /// count, so each optional column is added as a pair: the real column above and a constant
        /// below. The case-sensitive collation excludes only a row named exactly 'Count'.
        /// </summary>
        private const string ColumnCatalogSql = @"select Id, ColumnName, Display, DataType, 0{2}{4}
from {0}.ColumnCatalog
where ColumnName != 'Count' collate Latin1_General_CS_AS 
union all
select Id, ColumnName, Display, Type, 1{3}{5}
from dbo.AssemblePropertyColumnCatalog
where ProjectId = {1}";

        /// <summary>
        /// {0} receives a parameter name, never a literal id.
        /// </summary>
        private const string ProjectIdSubselect = "(select ProjectId from dbo.Model where Id = (select ModelId from dbo.ModelVersion where Id = {0}))";

        /// <summary>
        /// Without a cache service, every load queries sys.columns again.
        /// </summary>
        public LightweightModelVersionColumnCatalog(AssembleSqlConnection connection, ModelVersion modelVersion) : this(connection, modelVersion, null)
        {
        }

        public LightweightModelVersionColumnCatalog(IDbConnection connection, ModelVersion modelVersion) : this(connection, modelVersion, null)
        {
        }

        public LightweightModelVersionColumnCatalog(AssembleSqlConnection connection, ModelVersion modelVersion, ICacheService cacheService) : this(modelVersion, cacheService)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        /// <summary>
        /// Accepts the interface type but fails with ArgumentException unless the runtime object is
        /// an AssembleSqlConnection.
        /// </summary>
        public LightweightModelVersionColumnCatalog(IDbConnection connection, ModelVersion modelVersion, ICacheService cacheService) : this(modelVersion, cacheService)
        {
            _connection = connection as AssembleSqlConnection ?? throw new ArgumentException($"{nameof(LightweightModelVersionColumnCatalog)} requires that the connection is an {nameof(AssembleSqlConnection)}.");
        }

        /// <summary>
        /// Copies the needed values out of the model version rather than keeping it. This
        /// constructor does not assign _connection; the other constructors chain here and set it
        /// afterwards.
        /// </summary>
        public LightweightModelVersionColumnCatalog(ModelVersion modelVersion, ICacheService cacheService)
        {
            if (modelVersion == null)
                throw new ArgumentNullException(nameof(modelVersion));

            _modelVersionId = modelVersion.Id;
            _modelVersionGuid = modelVersion.Guid;
            _projectId = modelVersion.ProjectId;
            _schemaName = modelVersion.SchemaName;
            _cacheService = cacheService;
        }

        public bool IsMetadataLoaded => _metadata != null;

        public IEnumerable<LightweightPropertyMetadata> Metadata => _metadata;

        /// <summary>
        /// Does nothing once _metadata is set. Otherwise it builds and runs the catalog query and
        /// replaces _metadata with the result.
        /// </summary>
        public async Task EnsureMetadataLoadedAsync(CancellationToken cancellationToken)
        {
            if (_metadata == null)
            {
                // Order matters: index 0 here fills {0}, the next add fills {1}, and each later
                // pair fills {2}/{3} and then {4}/{5}.
                var fragments = new List<object> { QuoteSchemaName(_schemaName) };
                var parameters = new List<(string, object)>();
                if (_projectId.HasValue)
                {
                    fragments.Add("@project_id");
                    parameters.Add(("project_id", _projectId.Value));
                }
                else
                {
                    // Yields the subselect text with @model_version_id in place of {0}.
                    fragments.Add(string.Format(CultureInfo.InvariantCulture, ProjectIdSubselect, "@model_version_id"));
                    parameters.Add(("model_version_id", _modelVersionId));
                }

                var (DataTypeDefinitionExists, IsUniqueExists) = await CheckOptionalColumns(cancellationToken).ConfigureAwait(false);
                if (DataTypeDefinitionExists)
                {
                    // The first string goes into the schema branch and the second into the project
                    // branch, so the column counts stay equal.
                    fragments.Add(", DataTypeDefinition");
                    fragments.Add(", null");
                }
                else
                {
                    // Empty strings drop the column from both branches when it is missing.
                    fragments.Add(string.Empty);
                    fragments.Add(string.Empty);
                }

                if (IsUniqueExists)
                {
                    fragments.Add(", IsUnique");
                    fragments.Add(", 0");
                }
                else
                {
                    fragments.Add(string.Empty);
                    fragments.Add(string.Empty);
                }

                var metadata = new List<LightweightPropertyMetadata>();

                // Only the bracket-quoted schema name and fixed fragments are formatted into the
                // text; the ids travel as parameters.
                using (var cmd = _connection.CreateCommand(string.Format(CultureInfo.InvariantCulture, ColumnCatalogSql, fragments.ToArray())))
                {
                    foreach (var normalProperty in parameters)
                    {
                        AddParameterToCommand(cmd, normalProperty.Item1, normalProperty.Item2);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var id = reader.GetInt32(0);
                            var columnName = GetStringOrNullFromDataReader(reader, 1);
                            var display = GetStringOrNullFromDataReader(reader, 2);
                            var dataType = GetStringOrNullFromDataReader(reader, 3);
                            // 0 marks a row from the schema's ColumnCatalog.
                            var isNormalModel = reader.GetInt32(4) == 0;
                            if (isNormalModel)
                            {
                                // Schema rows with a non-positive Id are skipped.
                                if (id > 0)
                                {
                                    // Optional columns are read by position from 5, and the index
                                    // only advances for columns that are present. With both
                                    // present, DataTypeDefinition is 5 and IsUnique is 6. With
                                    // only IsUnique present, IsUnique is 5.
                                    var index = 5;
                                    var dataTypeDefinition = DataTypeDefinitionExists ? GetStringOrNullFromDataReader(reader, index++) : null;
                                    var isUnique = IsUniqueExists ? reader.GetInt32(index++) != 0 : false;
                                    metadata.Add(new LightweightPropertyMetadata
                                    {
                                        Id = id,
                                        ColumnName = columnName,
                                        Display = display,
                                        DataType = dataType,
                                        DataTypeDefinition = dataTypeDefinition,
                                        IsUnique = isUnique
                                    });
                                }
                            }
                            else
                            {
                                // Project rows ignore the optional-column constants. Their Type
                                // value is wrapped for the factory, which builds the actual
                                // descriptor.
                                var projectAssembleProperty = new ProjectAssemblePropertyDataObject()
                                {
                                    Id = id,
                                    ColumnName = columnName,
                                    Display = display,
                                    Type = dataType
                                };

                                var metadataForProperty = _projectPropertyFactory.BuildMetadata(projectAssembleProperty);

                                // A null result or a non-positive Id from the factory drops the
                                // row.
                                if (metadataForProperty != null && metadataForProperty.Id > 0)
                                {
                                    metadata.Add(new LightweightPropertyMetadata
                                    {
                                        Id = metadataForProperty.Id,
                                        ColumnName = metadataForProperty.ColumnName,
                                        Display = metadataForProperty.Display,
                                        DataType = metadataForProperty.DataType,
                                        DataTypeDefinition = metadataForProperty.DataTypeDefinition,
                                        IsUnique = metadataForProperty.IsUnique
                                    });
                                }
                            }
                        }
                    }
                }

                // If the read throws, this assignment is never reached, so the next call tries the
                // full load again.
                _metadata = metadata;
            }
        }

        /// <summary>
        /// Returns whether DataTypeDefinition and IsUnique exist on the schema's ColumnCatalog,
        /// answering from the cache when both entries are present.
        /// </summary>
        private async Task<(bool DataTypeDefinitionExists, bool IsUniqueExists)> CheckOptionalColumns(CancellationToken cancellationToken)
        {
            bool? dataTypeDefinitionExists = await CheckColumnExistsInCacheServiceAsync("ColumnCatalog", "DataTypeDefinition");
            bool? isUniqueExists = await CheckColumnExistsInCacheServiceAsync("ColumnCatalog", "IsUnique");

            // If either cached answer is missing, both are looked up again. Both start as false
            // because sys.columns only returns columns that exist.
            if (!dataTypeDefinitionExists.HasValue || !isUniqueExists.HasValue)
            {
                dataTypeDefinitionExists = false;
                isUniqueExists = false;

                // The object name and column names are bound as parameters rather than formatted
                // into the text.
                var sql = string.Format(CultureInfo.InvariantCulture, CheckColumnsExistSql, "@column_catalog", "@data_type_definition, @is_unique");

                using (var cmd = _connection.CreateCommand(sql))
                {
                    // Builds a bracketed two-part name such as [schema].[ColumnCatalog] for
                    // OBJECT_ID.
                    AddParameterToCommand(cmd, "column_catalog", string.Format(CultureInfo.InvariantCulture, "[{0}].[{1}]", _schemaName, "ColumnCatalog"));
                    AddParameterToCommand(cmd, "data_type_definition", "DataTypeDefinition");
                    AddParameterToCommand(cmd, "is_unique", "IsUnique");

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var columnName = reader.GetString(0);
                            switch (columnName)
                            {
                                case "DataTypeDefinition":
                                    dataTypeDefinitionExists = true;
                                    break;
                                case "IsUnique":
                                    isUniqueExists = true;
                                    break;
                                // Unexpected names are ignored.
                                default:
                                    break;
                            }
                        }
                    }
                }

                // Negative answers are cached too, so a missing column does not trigger a new
                // sys.columns query each time.
                await SetColumnExistsInCacheServiceAsync("ColumnCatalog", "DataTypeDefinition", dataTypeDefinitionExists.Value);
                await SetColumnExistsInCacheServiceAsync("ColumnCatalog", "IsUnique", isUniqueExists.Value);
            }

            return (dataTypeDefinitionExists.Value, isUniqueExists.Value);
        }

        /// <summary>
        /// Returns null when there is no cache service, no entry, or an entry that is not a bool.
        /// </summary>
        private bool? CheckColumnExistsInCacheService(string table, string column)
        {
            if (_cacheService != null)
            {
                var cacheKey = GetColumnExistsCacheKey(table, column);
                var columnNameExistsObject = _cacheService.Get(cacheKey);
                if (columnNameExistsObject != null && columnNameExistsObject is bool columnNameExists)
                {
                    return columnNameExists;
                }
            }

            return null;
        }

        /// <summary>
        /// Same as the synchronous lookup, but awaits the cache read.
        /// </summary>
        private async Task<bool?> CheckColumnExistsInCacheServiceAsync(string table, string column)
        {
            if (_cacheService != null)
            {
                var cacheKey = GetColumnExistsCacheKey(table, column);
                var columnNameExistsObject = await _cacheService.GetAsync(cacheKey);
                if (columnNameExistsObject != null && columnNameExistsObject is bool columnNameExists)
                {
                    return columnNameExists;
                }
            }

            return null;
        }

        /// <summary>
        /// Stores the value under the per-model-version key, and does nothing without a cache
        /// service.
        /// </summary>
        private void SetColumnExistsInCacheService(string table, string column, bool value)
        {
            if (_cacheService != null)
            {
                var cacheKey = GetColumnExistsCacheKey(table, column);
                _cacheService.Set(cacheKey, value, 10800);
            }
        }

        private async Task SetColumnExistsInCacheServiceAsync(string table, string column, bool value)
        {
            if (_cacheService != null)
            {
                var cacheKey = GetColumnExistsCacheKey(table, column);
                await _cacheService.SetAsync(cacheKey, value, 10800);
            }
        }

        /// <summary>
        /// Keys are scoped to the model version GUID. For table ColumnCatalog and column IsUnique
        /// the key becomes "{guid}_ColumnIsUniqueExistsOnColumnCatalog".
        /// </summary>
        private string GetColumnExistsCacheKey(string table, string column)
        {
            return $"{_modelVersionGuid}_Column{column}ExistsOn{table}";
        }

        /// <summary>
        /// Doubles every closing bracket so the name stays one identifier; for example a]b becomes
        /// [a]]b]. Null passes through, and string.Format then renders it as empty text.
        /// </summary>
        private static string QuoteSchemaName(string schemaName)
        {
            if (schemaName == null)
            {
                return null;
            }
            return "[" + schemaName.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Binds a name and value onto the command; the names are given without the @ that appears
        /// in the SQL text.
        /// </summary>
        private static void AddParameterToCommand(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Maps a database NULL to a C# null; any other value must be a string for GetString to
        /// succeed.
        /// </summary>
        private static string GetStringOrNullFromDataReader(DbDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }
            return reader.GetString(index);
        }
    }
}
