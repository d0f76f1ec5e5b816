/*
 * Reads property values and comparison takeoff data from the model database. Each public method
 * builds a Query, or receives one, and turns it into SQL through SqlQueryVisitor.Write using one
 * or two column catalogs. It runs that SQL on the shared Connection with CommandTimeout and maps
 * the rows into strings, tuples or objects built by the reader classes. Single-property lookups
 * try an object-specific query first and fall back to a query over the whole datasource when the
 * first yields nothing. Comparison methods check both model versions and the query type, then
 * merge the quantity metadata of both catalogs under prefixed keys so the readers can resolve
 * columns from either side.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Assemble.Common.Caching;
using Assemble.Common.Environment;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using System;
using System.Data;
using System.Threading.Tasks;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        /// <summary>
        /// Runs one GetPropertyValues query for all names at once and maps reader column i to
        /// propertyNames[i], so the generated SQL must return its columns in the same order as the
        /// list. A duplicate name in propertyNames makes ToDictionary throw ArgumentException
        /// before any SQL runs.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetPropertyValuesBatch(ModelVersion version, List<string> propertyNames)
        {
            // Pre-seeding guarantees every requested name is a key even when it has no values or
            // no rows come back. The HashSet collapses repeats across rows: values "A", "A", "B"
            // in three rows give {"A", "B"}.
            var result = propertyNames.ToDictionary(p => p, p => new HashSet<string>());

            // The curtain-wall ghost filter setting is read from _environmentService on every call
            // and defaults to false when absent.
            var query = new Query
            {
                QueryType        = QueryType.GetPropertyValues,
                PropertyNames    = propertyNames,
                Datasource       = version.ModelDatasource,
                TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false),
            };

            // The column catalog for this version tells the SQL writer how property names map to
            // physical columns.
            var sql = SqlQueryVisitor.Write(query, GetColumnCatalog(version));

            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // If the result set has more columns than there are names,
                        // propertyNames[i] throws ArgumentOutOfRangeException.
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            // NULL cells are skipped rather than stored, and every other value is
                            // kept as its ToString text, so numeric columns arrive as strings.
                            if (!reader.IsDBNull(i))
                                result[propertyNames[i]].Add(reader[i].ToString());
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Works in two phases. With an objectId it first asks for the property on that single
        /// object. If that gives no values, or no objectId was passed, it lists the property's
        /// values across the datasource. Finally it removes values already named by filters on this
        /// same property. The returned sequence is a deferred Where over the list, so that last
        /// filtering reruns each time the caller enumerates it.
        /// </summary>
        public IEnumerable<string> GetPropertyValues(ModelVersion version, string propertyName, long? objectId = null, IEnumerable<FilterRule> filters = null)
        {
            Query query;
            var result = new List<string>();

            // The object-specific query carries the assembly code depth but no
            // AssemblyCodeProjectId, unlike the fallback query below.
            if (objectId.HasValue)
            {
                query = new Query()
                {
                    QueryType = QueryType.GetProperty,
                    PropertyNames = new[] {propertyName},
                    Id = objectId,
                    Datasource = version.ModelDatasource,
                    AssemblyCodeMaxLevel = AssemblyCodeDepth(version),
                    TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false),
                };

                ExecuteGetPropertyQuery(query, version, result);
            }

            // This also runs when an objectId was given but the object had only NULL values for
            // the property, since nothing was added to result.
            if (result.Count == 0)
            {
                query = new Query()
                {
                    QueryType = QueryType.GetPropertyValues,
                    PropertyNames = new[] {propertyName},
                    Filters = filters != null ? filters.Where(x => x.Property != propertyName) : null,
                    Datasource = version.ModelDatasource,
                    AssemblyCodeMaxLevel = AssemblyCodeDepth(version),
                    AssemblyCodeProjectId = version.ProjectId,
                    TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false),
                };

                ExecuteGetPropertyQuery(query, version, result);
            }

            // Continuing that example, "1" and "2" are removed here, because they are the filter
            // values for this property.
            return filters != null
                ? result.Where(x => !filters.Where(y => y.Property == propertyName).Select(y => y.Value).Contains(x))
                : result;
        }

        /// <summary>
        /// Async twin of GetPropertyValues with the same two-phase fallback and filtering. Depth
        /// and column catalog are fetched asynchronously, and AssemblyCodeDepthAsync is awaited
        /// separately in each branch that runs.
        /// </summary>
        public async Task<IEnumerable<string>> GetPropertyValuesAsync(ModelVersion version, string propertyName, long? objectId = null, IEnumerable<FilterRule> filters = null)
        {
            var result = new List<string>();

            if (objectId.HasValue)
            {
                var query = new Query()
                {
                    QueryType = QueryType.GetProperty,
                    PropertyNames = new[] { propertyName },
                    Id = objectId,
                    Datasource = version.ModelDatasource,
                    AssemblyCodeMaxLevel = await AssemblyCodeDepthAsync(version),
                    TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false),
                };

                await ExecuteGetPropertyQueryAsync(query, version, result);
            }

            if (result.Count == 0)
            {
                var query = new Query()
                {
                    QueryType = QueryType.GetPropertyValues,
                    PropertyNames = new[] { propertyName },
                    Filters = filters != null ? filters.Where(x => x.Property != propertyName) : null,
                    Datasource = version.ModelDatasource,
                    AssemblyCodeMaxLevel = await AssemblyCodeDepthAsync(version),
                    AssemblyCodeProjectId = version.ProjectId,
                    TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false),
                };

                await ExecuteGetPropertyQueryAsync(query, version, result);
            }

            return filters != null
                ? result.Where(x => !filters.Where(y => y.Property == propertyName).Select(y => y.Value).Contains(x))
                : result;
        }

        /// <summary>
        /// Iterator method: no SQL is written and no command is executed until the caller starts
        /// enumerating. The reader stays open for as long as enumeration goes on, and it closes
        /// when enumeration finishes or the enumerator is disposed. Each row yields object id from
        /// column 0, instance id from column 1 and the property value from column 2.
        /// </summary>
        public IEnumerable<Tuple<long, long, string>> GetInstancePropertyValues(ModelVersion version, string propertyName, int? assemblyCodeProjectId, RuleSet rules = null)
        {
            var query = new Query
            {
                QueryType = QueryType.GetInstancePropertyValues,
                PropertyNames = new[] { propertyName },
                Datasource = version.ModelDatasource,
                AssemblyCodeMaxLevel = AssemblyCodeDepth(version),
                AssemblyCodeProjectId = assemblyCodeProjectId,
                RuleSet = rules,
                TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false),
            };

            var sql = SqlQueryVisitor.Write(query, GetColumnCatalog(version));
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // GetFieldType describes the column, not the row, so either every row
                        // passes or none does. If column 2 is not a string type, the sequence is
                        // empty.
                        if (reader.GetFieldType(2) == typeof(string))
                        {
                            // Convert.ToInt64 accepts any numeric id column type, but it throws if
                            // the id is NULL.
                            var objectId = Convert.ToInt64(reader[0]);
                            var instanceId = Convert.ToInt64(reader[1]);
                            // NULL becomes an empty string and other values are trimmed, so " Wall
                            // " is yielded as "Wall".
                            var value = reader.IsDBNull(2) ? "" : ((string)reader[2]).Trim();
                            yield return new Tuple<long, long, string>(objectId, instanceId, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same query and row rules as GetInstancePropertyValues, but rows are buffered into a list
        /// so the reader is closed before the caller sees the data. The depth comes from the
        /// synchronous AssemblyCodeDepth, while the catalog is fetched with GetColumnCatalogAsync.
        /// </summary>
        public async Task<IEnumerable<Tuple<long, long, string>>> GetInstancePropertyValuesAsync(ModelVersion version, string propertyName, int? assemblyCodeProjectId, RuleSet rules = null)
        {
            var query = new Query
            {
                QueryType = QueryType.GetInstancePropertyValues,
                PropertyNames = new[] { propertyName },
                Datasource = version.ModelDatasource,
                AssemblyCodeMaxLevel = AssemblyCodeDepth(version),
                AssemblyCodeProjectId = assemblyCodeProjectId,
                RuleSet = rules,
                TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false),
            };

            var catalog = await GetColumnCatalogAsync(version);
            var sql = SqlQueryVisitor.Write(query, catalog);
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var result = new List<Tuple<long, long, string>>();
                    while (await reader.ReadAsync())
                    {
                        if (reader.GetFieldType(2) == typeof(string))
                        {
                            var objectId = Convert.ToInt64(reader[0]);
                            var instanceId = Convert.ToInt64(reader[1]);
                            var value = reader.IsDBNull(2) ? "" : ((string)reader[2]).Trim();
                            result.Add(new Tuple<long, long, string>(objectId, instanceId, value));
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Appends the non-NULL first-column values to the caller's list instead of returning a new
        /// one. GetPropertyValues relies on this, checking result.Count after the call to decide on
        /// its fallback. Duplicate values are kept.
        /// </summary>
        private void ExecuteGetPropertyQuery(Query query, ModelVersion version, IList<string> result)
        {
            var sql = SqlQueryVisitor.Write(query, GetColumnCatalog(version));
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                            result.Add(reader[0].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Async counterpart of ExecuteGetPropertyQuery that appends to the caller's list in the
        /// same way.
        /// </summary>
        private async Task ExecuteGetPropertyQueryAsync(Query query, ModelVersion version, IList<string> result)
        {
            var catalog = await GetColumnCatalogAsync(version);
            var sql = SqlQueryVisitor.Write(query, catalog);
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        if (!reader.IsDBNull(0))
                            result.Add(reader[0].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty list when either version is null or has a blank SchemaName. That check
        /// runs before query is touched, so a null query is not dereferenced in that case. A valid
        /// pair with a non-Items or non-comparison query throws InvalidOperationException.
        /// </summary>
        public IEnumerable<ComparisonTakeoffItem> GetComparisonItems(
            Query query,
            ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion)
        {
            if (primaryModelVersion == null || string.IsNullOrWhiteSpace(primaryModelVersion.SchemaName) ||
                secondaryModelVersion == null || string.IsNullOrWhiteSpace(secondaryModelVersion.SchemaName))
            {
                return new List<ComparisonTakeoffItem>();
            }

            if (query.QueryType != QueryType.Items)
                throw new InvalidOperationException("Query type must be 'Items'.");

            if (!query.IsComparison)
                throw new InvalidOperationException("Query type must be Comparison.");

            // ColumnCatalog is read from each version only after CheckColumnCatalog has run for
            // that version.
            CheckColumnCatalog(primaryModelVersion);
            var primaryColumnCatalog = primaryModelVersion.ColumnCatalog;
            CheckColumnCatalog(secondaryModelVersion);
            var secondaryColumnCatalog = secondaryModelVersion.ColumnCatalog;
            // The secondary catalog is passed first, matching the parameter order of
            // ComparisonPropertyMetadata.
            var quantityMetadata = ComparisonPropertyMetadata(secondaryColumnCatalog, primaryColumnCatalog);

            // The two-catalog overload of Write builds SQL that reads from both model versions in
            // one result set.
            var sql = SqlQueryVisitor.Write(query, primaryColumnCatalog, secondaryColumnCatalog);
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = command.ExecuteReader())
                {
                    // The merged metadata lets the reader match the Primary_, Secondary_ and
                    // unprefixed quantity columns in each row.
                    return ComparisonTakeoffItemReader.Read(reader, quantityMetadata);
                }
            }
        }

        /// <summary>
        /// Same guards and catalog steps as GetComparisonItems, but it requires an Instances query.
        /// The reader also receives the primary model version.
        /// </summary>
        public IEnumerable<ComparisonTakeoffInstance> GetComparisonInstances(
            Query query,
            ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion)
        {
            if (primaryModelVersion == null || string.IsNullOrWhiteSpace(primaryModelVersion.SchemaName) ||
                secondaryModelVersion == null || string.IsNullOrWhiteSpace(secondaryModelVersion.SchemaName))
            {
                return new List<ComparisonTakeoffInstance>();
            }

            if (query.QueryType != QueryType.Instances)
                throw new InvalidOperationException("Query type must be 'Instances'.");

            if (!query.IsComparison)
                throw new InvalidOperationException("Query type must be Comparison.");

            CheckColumnCatalog(primaryModelVersion);
            var primaryColumnCatalog = primaryModelVersion.ColumnCatalog;
            CheckColumnCatalog(secondaryModelVersion);
            var secondaryColumnCatalog = secondaryModelVersion.ColumnCatalog;
            var quantityMetadata = ComparisonPropertyMetadata(secondaryColumnCatalog, primaryColumnCatalog);

            var sql = SqlQueryVisitor.Write(query, primaryColumnCatalog, secondaryColumnCatalog);
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = command.ExecuteReader())
                {
                    return ComparisonTakeoffInstanceReader.Read(reader, quantityMetadata, primaryModelVersion);
                }
            }
        }

        /// <summary>
        /// Async version of GetComparisonInstances. Catalogs are checked asynchronously and rows
        /// are read through ComparisonTakeoffInstanceReader.ReadAsync.
        /// </summary>
        public async Task<IEnumerable<ComparisonTakeoffInstance>> GetComparisonInstancesAsync(
            Query query,
            ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion)
        {
            if (primaryModelVersion == null || string.IsNullOrWhiteSpace(primaryModelVersion.SchemaName) ||
                secondaryModelVersion == null || string.IsNullOrWhiteSpace(secondaryModelVersion.SchemaName))
            {
                return new List<ComparisonTakeoffInstance>();
            }

            if (query.QueryType != QueryType.Instances)
                throw new InvalidOperationException("Query type must be 'Instances'.");

            if (!query.IsComparison)
                throw new InvalidOperationException("Query type must be Comparison.");

            await CheckColumnCatalogAsync(primaryModelVersion);
            var primaryColumnCatalog = primaryModelVersion.ColumnCatalog;
            await CheckColumnCatalogAsync(secondaryModelVersion);
            var secondaryColumnCatalog = secondaryModelVersion.ColumnCatalog;
            var metadata = ComparisonPropertyMetadata(secondaryColumnCatalog, primaryColumnCatalog);

            var sql = SqlQueryVisitor.Write(query, primaryColumnCatalog, secondaryColumnCatalog);
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = await command.ExecuteReaderAsync())
                {
                    return await ComparisonTakeoffInstanceReader.ReadAsync(reader, metadata, primaryModelVersion);
                }
            }
        }

        /// <summary>
        /// Builds one lookup that covers every quantity column the comparison SQL can return. With
        /// primary {Area, Volume} and secondary {Area, Length}, the keys are Primary_Area,
        /// Primary_Volume, Secondary_Area, Secondary_Length and Area.
        /// </summary>
        private Dictionary<string, PropertyMetadata> ComparisonPropertyMetadata(
            IModelVersionColumnCatalog secondaryColumnCatalog,
            IModelVersionColumnCatalog primaryColumnCatalog)
        {
            // Prefix all quantities with a string to avoid result set column conflicts
            var quantityMetadata = primaryColumnCatalog.QuantityMetadata
                .ToDictionary(x => "Primary_" + x.Key, x => x.Value);

            // Add all quantities with a explicit prefix to avoid conflicts
            foreach (var keyValue in secondaryColumnCatalog.QuantityMetadata)
                quantityMetadata["Secondary_" + keyValue.Key] = keyValue.Value;

            // If the quantity exists in both the primary and secondary model versions, add it without the prefix
            foreach (var keyValue in primaryColumnCatalog.QuantityMetadata)
            {
                // A quantity present in both versions also gets an unprefixed key. That key holds
                // the primary version's metadata and overwrites any earlier entry of the same
                // name.
                if (secondaryColumnCatalog.QuantityMetadata.ContainsKey(keyValue.Key))
                    quantityMetadata[keyValue.Key] = keyValue.Value;
            }
            return quantityMetadata;
        }

        /// <summary>
        /// Same guards and catalog steps as the other comparison methods, but it requires a GroupBy
        /// query and returns grouped rows.
        /// </summary>
        public IEnumerable<ComparisonTakeoffGroup> GetComparisonGroupBy(
            Query query,
            ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion)
        {
            if (primaryModelVersion == null || string.IsNullOrWhiteSpace(primaryModelVersion.SchemaName) ||
                secondaryModelVersion == null || string.IsNullOrWhiteSpace(secondaryModelVersion.SchemaName))
            {
                return new List<ComparisonTakeoffGroup>();
            }

            if (query.QueryType != QueryType.GroupBy)
                throw new InvalidOperationException("Query type must be 'GroupBy'.");

            if (!query.IsComparison)
                throw new InvalidOperationException("Query type must be Comparison.");

            CheckColumnCatalog(primaryModelVersion);
            var primaryColumnCatalog = primaryModelVersion.ColumnCatalog;
            CheckColumnCatalog(secondaryModelVersion);
            var secondaryColumnCatalog = secondaryModelVersion.ColumnCatalog;

            var quantityMetadata = ComparisonPropertyMetadata(secondaryColumnCatalog, primaryColumnCatalog);

            var sql = SqlQueryVisitor.Write(query, primaryColumnCatalog, secondaryColumnCatalog);
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = command.ExecuteReader())
                {
                    return ComparisonTakeoffGroupReader.Read(reader, quantityMetadata);
                }
            }
        }

        /// <summary>
        /// Unlike the other comparison methods, this one does not use the versions' stored
        /// ColumnCatalog or call CheckColumnCatalog. It builds catalogs scoped to the query's
        /// metadata instead.
        /// </summary>
        public IEnumerable<ComparisonTakeoffDetail> GetComparisonDetails(
            Query query,
            ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion)
        {
            if (primaryModelVersion == null || string.IsNullOrWhiteSpace(primaryModelVersion.SchemaName) ||
                secondaryModelVersion == null || string.IsNullOrWhiteSpace(secondaryModelVersion.SchemaName))
            {
                return new List<ComparisonTakeoffDetail>();
            }

            if (query.QueryType != QueryType.Details)
                throw new InvalidOperationException("Query type must be 'Details'.");

            if (!query.IsComparison)
                throw new InvalidOperationException("Query type must be Comparison.");

            // Metadata is scoped separately per version because each model version has its own set
            // of properties and quantities.
            var primaryMetadata = GetScopedMetadata(query, primaryModelVersion);
            var secondaryMetadata = GetScopedMetadata(query, secondaryModelVersion);

            // Each scoped catalog wraps an unscoped catalog for the same version and shares
            // _cacheService.
            var primaryColumnCatalog = new ModelVersionColumnCatalog(Connection, primaryModelVersion, primaryMetadata,
                new ModelVersionColumnCatalog(Connection, primaryModelVersion), _cacheService);
            var secondaryColumnCatalog = new ModelVersionColumnCatalog(Connection, secondaryModelVersion, secondaryMetadata,
                new ModelVersionColumnCatalog(Connection, secondaryModelVersion), _cacheService);

            var quantityMetadata = ComparisonPropertyMetadata(secondaryColumnCatalog, primaryColumnCatalog);

            var sql = SqlQueryVisitor.Write(query, primaryColumnCatalog, secondaryColumnCatalog);
            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = command.ExecuteReader())
                {
                    return ComparisonTakeoffDetailReader.Read(reader, quantityMetadata);
                }
            }
        }

        /// <summary>
        /// Single-version query with no checks on the version or query type. When no catalog is
        /// supplied, one is built from query-scoped metadata, the same way GetComparisonDetails
        /// builds its catalogs.
        /// </summary>
        public IEnumerable<AvailableTakeoffQuantity> GetAvailableTakeoffQuantities(
            Query query,
            ModelVersion modelVersion,
            IModelVersionColumnCatalog columnCatalog = null)
        {
            if (columnCatalog == null)
            {
                var metadata = GetScopedMetadata(query, modelVersion);
                columnCatalog = new ModelVersionColumnCatalog(Connection, modelVersion, metadata, new ModelVersionColumnCatalog(Connection, modelVersion), _cacheService);
            }
            // The reader receives only the quantity metadata of the chosen catalog, whether it was
            // passed in or built here.
            var quantityMetadata = columnCatalog.QuantityMetadata;

            var sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                // The reader is disposed as soon as Read returns, so the rows are read while it is
                // still open.
                using (var reader = command.ExecuteReader())
                    return AvailableTakeoffQuantityMetadataReader.Read(reader, quantityMetadata);
            }
        }
    }
}
