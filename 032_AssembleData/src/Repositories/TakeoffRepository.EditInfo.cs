/*
 * Reads column metadata and edit data for takeoff queries over one or more model versions, with
 * synchronous and asynchronous variants of most methods. The metadata methods first make sure the
 * model version's column catalog is loaded. They then either read from that catalog or run the
 * query's SQL to find which columns carry values. The edit methods build one SQL batch per call
 * from SqlQueryVisitor and bind each EditQuery's instances as a dbo.Instances table-valued
 * parameter. They read the result sets back in the order the statements were added, and
 * GetEditInfo first narrows the catalog to columns shared by every model version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Dapper;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        /// <summary>
        /// Returns metadata for every column that held a non-null value in any row of the query's
        /// result, plus columns the query's where clause references and its group-by fields. The
        /// returned value is a deferred Union, so the where-clause and group-by lookups run only
        /// when the caller enumerates it.
        /// </summary>
        public async Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(
            ModelVersion modelVersion,
            Query query,
            bool confirmUnitCost = false)
        {
            var resultProperties = new List<PropertyMetadata>();
            // The catalog must be loaded before ColumnCatalog and its MetadataDictionary are read
            // below.
            await CheckColumnCatalogAsync(modelVersion);
            var columnCatalog = modelVersion.ColumnCatalog;
            var metadata = columnCatalog.MetadataDictionary;
            // A clone is used so the caller's query keeps its own IsComparison value.
            var queryGrouped = (query.Clone() as Query);
            queryGrouped.IsComparison = false; // avoid having two levels of groupings when created merged query

            var workingQuery = SqlQueryVisitor.Write(queryGrouped, columnCatalog);

            using var command = Connection.CreateCommand(workingQuery);
            command.CommandTimeout = CommandTimeout;
            using var reader = await command.ExecuteReaderAsync();
            while (reader.Read())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // A column counts only where a row has a value. For example, if Area is null
                    // in the first row but 12.5 in the second, Area is added from the second row;
                    // entries added again by later rows are dropped by the final Union.
                    if (reader.IsDBNull(i))
                    {
                        continue;
                    }
                    resultProperties.Add(metadata[reader.GetName(i)]);
                }
            }

            var queryGenerator = query.GetWhereClauseGenerator(columnCatalog);

            // Where-clause column names missing from the catalog are skipped rather than failing.
            // Group-by fields whose names contain AssemblyCodeLevel are left out, and every other
            // group-by name is looked up with the indexer, so it must exist in the catalog.
            var allProperties = queryGenerator.ColumnNames.Select(columnName =>
                {
                    var found = metadata.TryGetValue(columnName, out var property);
                    if (!found)
                    {
                        return null;
                    }
                    return property;
                }).Where(prop => prop is not null)
                    .Concat(
                        query.GroupSpecification.GroupByFieldsAndValues.Where(x => !x.Item1.Contains("AssemblyCodeLevel"))
                             .Select(x => metadata[x.Item1]));

            // When requested, UnitCost and the total-cost column are put in the result even if
            // every row had them null; each is appended only when the scan did not find it.
            if (confirmUnitCost)
            {
                PropertyMetadata? unitCostProperty = metadata["UnitCost"];
                PropertyMetadata? totalCostProperty = metadata[Constants.TotalCostPropertyName];
                var unitCostFound = false;
                var totalCostFound = false;


                foreach (var resultProperty in resultProperties)
                {
                    if (resultProperty.PropertyName == "UnitCost")
                    {
                        unitCostFound = true;
                    }
                    else if (resultProperty.PropertyName == Constants.TotalCostPropertyName)
                    {
                        totalCostFound = true;
                    }
                    
                    // Scanning stops once both columns are seen; the non-short-circuit & gives the
                    // same result as && here.
                    if (totalCostFound & unitCostFound)
                    {
                        break;
                    }
                }

                if (!unitCostFound)
                {
                    resultProperties.Add(unitCostProperty);
                }
                if (!totalCostFound)
                {
                    resultProperties.Add(totalCostProperty);
                }

            }

            // Union yields resultProperties first, in order, and then the filter and group-by
            // columns not already present.
            return resultProperties.Union(allProperties);
        }

        
        /// <summary>
        /// With null or empty filters this falls back to the unfiltered overload; an empty list,
        /// for example, becomes a zero-length array and takes that path. Otherwise the filters are
        /// wrapped in a takeoff Query whose assembly-code depth and project id come from the model
        /// version. The curtain-wall setting is read on each call and defaults to false.
        /// </summary>
        public IEnumerable<PropertyMetadata> GetPropertyMetadata(
            ModelVersion modelVersion,
            IEnumerable<FilterRule> filters,
            bool confirmUnitCost = false)
            {
                // An array argument is reused as is; any other sequence is materialised once, so
                // Any() below does not enumerate a lazy source a second time.
                var filterArray = filters as FilterRule[] ?? filters?.ToArray();
                // filters == null is tested first, so the null filterArray is never dereferenced.
                return filters == null || !filterArray.Any()
                    ? GetPropertyMetadata(modelVersion)
                    : GetPropertyMetadata(
                        modelVersion,
                        new Query
                        {
                            Filters = filterArray,
                            QueryType = QueryType.Takeoff,
                            AssemblyCodeMaxLevel = AssemblyCodeDepth(modelVersion),
                            AssemblyCodeProjectId = modelVersion.ProjectId,
                            TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false)
                        },
                        confirmUnitCost);
            }

        /// <summary>
        /// Uses the same branching and Query as the synchronous overload. Only the unfiltered
        /// branch is awaited; the filtered branch returns the result of the synchronous Query
        /// overload.
        /// </summary>
        public async Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(
            ModelVersion modelVersion,
            IEnumerable<FilterRule> filters,
            bool confirmUnitCost = false)
        {
            var filterArray = filters as FilterRule[] ?? filters?.ToArray();
            return filters == null || !filterArray.Any()
                ? await GetPropertyMetadataAsync(modelVersion)
                : GetPropertyMetadata(
                    modelVersion,
                    new Query
                    {
                        Filters = filterArray,
                        QueryType = QueryType.Takeoff,
                        AssemblyCodeMaxLevel = AssemblyCodeDepth(modelVersion),
                        AssemblyCodeProjectId = modelVersion.ProjectId,
                        TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false)
                    },
                    confirmUnitCost);
            
        }
        
        /// <summary>
        /// Each of these accessors calls CheckColumnCatalog first, so ColumnCatalog is populated
        /// before it is read.
        /// </summary>
        public Dictionary<string, string> GetStringColumnMetadata(ModelVersion modelVersion)
        {
            CheckColumnCatalog(modelVersion);
            return modelVersion.ColumnCatalog.GetStringColumnMetadata();
        }

        public Dictionary<string, PropertyMetadata> GetColumnMetadata(ModelVersion modelVersion)
        {
            CheckColumnCatalog(modelVersion);
            return modelVersion.ColumnCatalog.GetColumnMetadata();
        }
        public async Task<Dictionary<string, PropertyMetadata>> GetColumnMetadataAsync(ModelVersion modelVersion)
        {
            await CheckColumnCatalogAsync(modelVersion);
            return modelVersion.ColumnCatalog.GetColumnMetadata();
        }

        /// <summary>
        /// Maps each property name to its display text with unit; ToDictionary throws
        /// ArgumentException if two metadata entries share a property name.
        /// </summary>
        public Dictionary<string, string> GetAvailableColumns(ModelVersion modelVersion)
        {
            CheckColumnCatalog(modelVersion);
            return modelVersion.ColumnCatalog.Metadata.ToDictionary(x => x.PropertyName, x => x.DisplayWithUnit);
        }
        
        /// <summary>
        /// Fetches the requested columns' values for the instances in every EditQuery. It returns
        /// the first takeoff the reader produces from the first result set, or null when it
        /// produces none.
        /// </summary>
        public ITakeoff GetTakeoffObject(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns)
        {
            var quantityMetadata = columnCatalog.QuantityMetadata;

            var queryValues = SqlQueryVisitor.GetFederatedObjectValuesSql(queries, columnCatalog, columns);

            var parameters = new DynamicParameters();
            // Adds one table-valued parameter of type dbo.Instances per EditQuery, named by that
            // query's SourceIdTableParameter.
            foreach (var v in queries)
            {
                parameters.Add(v.Value.SourceIdTableParameter, v.Value.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));
            }
            using var reader = Connection.QueryMultiple(queryValues, parameters, commandTimeout: CommandTimeout);
            // Only the first result set is read, and only its first takeoff is kept.
            return AssembleObjectReader.Read(reader.Read().Cast<IDictionary<string,object>>(), quantityMetadata).FirstOrDefault();
        }

        /// <summary>
        /// Works like GetTakeoffObject, but the rows are fully buffered by ReadAsync(true) before
        /// they are converted.
        /// </summary>
        public async Task<ITakeoff> GetTakeoffObjectAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns)
        {
            var quantityMetadata = columnCatalog.QuantityMetadata;

            var queryValues = SqlQueryVisitor.GetFederatedObjectValuesSql(queries, columnCatalog, columns);

            var parameters = new DynamicParameters();
            foreach (var v in queries)
            {
                parameters.Add(v.Value.SourceIdTableParameter, v.Value.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));
            }
            using var reader = await Connection.QueryMultipleAsync(queryValues, parameters, commandTimeout: CommandTimeout);
            var rows = await reader.ReadAsync(true);
            var takeoffs = await AssembleObjectReader.ReadAsync(rows.Cast<IDictionary<string, object>>(), quantityMetadata);
            return takeoffs.FirstOrDefault();
        }
        
        /// <summary>
        /// Builds the data for editing instances across model versions. It returns the first
        /// takeoff, the distinct values of each requested type-ahead property, and the takeoff
        /// quantities read back by AvailableTakeoffQuantityMetadataReader.
        /// </summary>
        public EditInfo GetEditInfo(
            Dictionary<ModelVersion, EditQuery> queries,
            FederatedColumnCatalog columnCatalog,
            IList<string> columns,
            IList<string> typeAheads
        )
        {
            var comparer = PropertyMetadata.PropertyMetadataComparer;
            var editInfo = new EditInfo();
            var intersectedMetadata = new List<PropertyMetadata>();
            // An empty list is seeded with a version's metadata, and a non-empty one is narrowed
            // by intersecting it with the next version's metadata. For example, {Length, Area,
            // Cost} followed by {Area, Cost, Volume} leaves {Area, Cost}.
            foreach (var modelVersion in queries.Keys)
            {
                if (intersectedMetadata.Any())
                {
                    intersectedMetadata = intersectedMetadata.Intersect(columnCatalog.GetColumnCatalog(modelVersion).Metadata, comparer).ToList();
                }
                else
                {
                    intersectedMetadata.AddRange(columnCatalog.GetColumnCatalog(modelVersion).Metadata);
                }
            }

            // Each version gets a catalog restricted to the shared columns and sorted by Display.
            // The object-values and quantities statements therefore only use columns that every
            // version has.
            var modelVersionCatalogs = queries.Keys.Select(modelVersion =>
            {
                var catalog = columnCatalog.GetColumnCatalog(modelVersion);
                return new ModelVersionColumnCatalog(
                    Connection,
                    modelVersion,
                    catalog.Metadata.Intersect(intersectedMetadata, comparer).OrderBy(c => c.Display),
                    catalog,
                    _cacheService);
            }).ToList();
            
             var scopedColumnCatalog = new FederatedColumnCatalog(modelVersionCatalogs);

         
            var sqlQueries = new List<string>()
            {
                SqlQueryVisitor.GetFederatedObjectValuesSql(queries, scopedColumnCatalog, columns),
            };
            // Type-ahead SQL is added only when names were requested and ExcludeTypeAheads is off.
            // It is built against the full columnCatalog, not the scoped one.
            var includeTypeAheads = typeAheads.Count > 0 && !ExcludeTypeAheads;
            if (includeTypeAheads)
            {
                sqlQueries.Add(SqlQueryVisitor.GetFederatedPropertyValuesSql(queries, columnCatalog, typeAheads));
            }
            sqlQueries.Add(SqlQueryVisitor.GetFederatedAvailableTakeoffQuantities(queries, scopedColumnCatalog));

            // The statements run as one batch, so their result sets arrive in this order: object
            // values, then type-ahead values if included, then quantities.
            var sqlQuery = sqlQueries.StringJoin(Environment.NewLine);

            var parameters = new DynamicParameters();
            foreach (var v in queries)
            {
                parameters.Add(v.Value.SourceIdTableParameter, v.Value.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));
            }
            // No command timeout is passed here, unlike in GetTakeoffObject, so the connection's
            // default applies.
            using var multi = Connection.QueryMultiple(sqlQuery, parameters);
            editInfo.Takeoff = AssembleObjectReader.Read(multi.Read().Cast<IDictionary<string, object>>(), scopedColumnCatalog.QuantityMetadata, scopedColumnCatalog.DataMetadata).FirstOrDefault();
            // Every requested name gets an empty set up front, so callers see all keys even when
            // type-aheads were skipped. Duplicate names in typeAheads make ToDictionary throw.
            var propValues = typeAheads.ToDictionary(p => p, _ => new HashSet<string>());
            if (includeTypeAheads)
            {
                // This read must happen exactly when the type-ahead statement was added. Otherwise
                // it would consume the quantities result set, or the next read would get
                // type-ahead rows.
                var valuesReader = multi.Read();
                foreach (var row in valuesReader.Cast<IDictionary<string, object>>())
                {
                    foreach (var value in row.Where(v => v.Value != null))
                    {
                        // Null values are skipped, and the set removes repeats; for example, rows
                        // Steel, Steel, Wood for Material give {Steel, Wood}. A result column not
                        // named in typeAheads throws KeyNotFoundException.
                        propValues[value.Key].Add(value.Value.ToString());
                    }
                }
            }
            editInfo.ProperyValues = propValues;
            // The quantities statement was added last, so this is the final result set.
            var tas = multi.Read();
            editInfo.AvailableTakeoffQuantities = AvailableTakeoffQuantityMetadataReader.Read(tas.Cast<IDictionary<string, object>>(), scopedColumnCatalog.QuantityMetadata);
            return editInfo;
        }
        
        /// <summary>
        /// Async form of GetEditInfo with the same batch layout and read order. The cancellation
        /// token reaches the batch command through CommandDefinition.
        /// </summary>
        public async Task<EditInfo> GetEditInfoAsync(
            Dictionary<ModelVersion, EditQuery> queries,
            FederatedColumnCatalog columnCatalog,
            IList<string> columns,
            IList<string> typeAheads,
            CancellationToken cancellation = default
        )
        {
            var comparer = PropertyMetadata.PropertyMetadataComparer;
            var result = new EditInfo();
            var intersectedMetadata = new List<PropertyMetadata>();
            // Narrows to the columns shared by all versions, in the same way as GetEditInfo.
            foreach (var modelVersion in queries.Keys)
            {
                if (intersectedMetadata.Any())
                {
                    intersectedMetadata = intersectedMetadata.Intersect(columnCatalog.GetColumnCatalog(modelVersion).Metadata, comparer).ToList();
                }
                else
                {
                    intersectedMetadata.AddRange(columnCatalog.GetColumnCatalog(modelVersion).Metadata);
                }
            }
            
            var modelVersionCatalogs = queries.Keys.Select(modelVersion =>
            {
                var catalog = columnCatalog.GetColumnCatalog(modelVersion);
                return new ModelVersionColumnCatalog(
                    Connection,
                    modelVersion,
                    catalog.Metadata.Intersect(intersectedMetadata, comparer).OrderBy(c => c.Display),
                    catalog,
                    _cacheService);
            }).ToList();

            var scopedColumnCatalog = new FederatedColumnCatalog(modelVersionCatalogs);

            var sqlQueries = new List<string>()
            {
                SqlQueryVisitor.GetFederatedObjectValuesSql(queries, scopedColumnCatalog, columns),
            };

            var includeTypeAheads = typeAheads.Count > 0 && !ExcludeTypeAheads;
             
            if (includeTypeAheads)
            {
                sqlQueries.Add(SqlQueryVisitor.GetFederatedPropertyValuesSql(queries, columnCatalog, typeAheads));
            }
            sqlQueries.Add(SqlQueryVisitor.GetFederatedAvailableTakeoffQuantities(queries, scopedColumnCatalog));

            var sqlQuery = sqlQueries.StringJoin(Environment.NewLine);
            
            var parameters = new DynamicParameters();
            foreach (var v in queries)
            {
                parameters.Add(v.Value.SourceIdTableParameter, v.Value.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));
            }
            using var multi = await Connection.QueryMultipleAsync(
                new CommandDefinition(sqlQuery, parameters, cancellationToken: cancellation));
            
            // The first result set is buffered and converted, and only its first takeoff is kept.
            result.Takeoff = (await AssembleObjectReader.ReadAsync(
                (await multi.ReadAsync(true)).Cast<IDictionary<string, object>>(),
                scopedColumnCatalog.QuantityMetadata,
                scopedColumnCatalog.DataMetadata)).FirstOrDefault();
            
            var propValues = typeAheads.ToDictionary(p => p, _ => new HashSet<string>());
            if (includeTypeAheads)
            {
                // Read only when the type-ahead statement is in the batch, keeping the remaining
                // reads aligned with their statements.
                var valuesReader = await multi.ReadAsync(true);
                foreach (var row in valuesReader.Cast<IDictionary<string, object>>())
                {
                    foreach (var value in row.Where(v => v.Value != null))
                    {
                        propValues[value.Key].Add(value.Value.ToString());
                    }
                }
            }

            result.ProperyValues = propValues;
            var tas = await multi.ReadAsync(true); //Fetch Takeoff Quantities now
            result.AvailableTakeoffQuantities = AvailableTakeoffQuantityMetadataReader.Read(tas.Cast<IDictionary<string, object>>(), scopedColumnCatalog.QuantityMetadata);
            return result;
        }
    }
}
