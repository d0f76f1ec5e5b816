/*
 * Reads takeoff data for model versions from SQL, either as flat instance lists or as grouped
 * rollup hierarchies, including two-version comparisons. Each public entry point follows the same
 * path: check the query type, make sure each model version's column catalog is ready, turn the
 * query into SQL with SqlQueryVisitor.Write, and run it with the shared CommandTimeout. For
 * hierarchies, GetRollupDictionary sorts the result rows into buckets by grouping level, and
 * HydrateTakeoffHierarchy builds the tree from those buckets. For comparisons, only columns found
 * in both versions of a pair are queried, and ReplaceUnits then turns each Primary_/Secondary_
 * quantity pair into a single difference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Assemble.Common.Extensions;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        public async Task<IEnumerable<TakeoffInstance>> GetInstancesForItemAsync(Query query,
            ModelVersion modelVersion, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A missing version or blank schema name returns an empty list before the query type
            // is checked, so a wrong query type with no schema does not throw.
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return new List<TakeoffInstance>();
            }

            if (query.QueryType != QueryType.Instances)
                throw new InvalidOperationException("Query type must be 'Instances'.");

            // Runs before ColumnCatalog is read, because the metadata, the SQL and the project
            // units below all come from it.
            await CheckColumnCatalogAsync(modelVersion, true, cancellationToken).ConfigureAwait(false);

            var metadata = modelVersion.ColumnCatalog.QuantityMetadataWithCurrency;
            var sql = SqlQueryVisitor.Write(query, modelVersion.ColumnCatalog);
            var projectUnits = modelVersion.ColumnCatalog.ProjectUnits;

            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    // ToDictionary copies the currency-aware quantity metadata into a new
                    // dictionary for the reader. The reader is disposed when this block exits, so
                    // the read is awaited before returning.
                    var instances = await TakeoffInstanceReader.ReadAsync(reader, metadata.ToDictionary(k => k.Key, v => v.Value), modelVersion, cancellationToken).ConfigureAwait(false);
                    return instances;
                }
            }
        }

        /// <summary>
        /// Synchronous path for the colour query. Unlike the Instances path, it passes
        /// QuantityMetadata without currency straight to the reader.
        /// </summary>
        public IEnumerable<TakeoffInstance> GetInstancesForColors(Query query, ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return new List<TakeoffInstance>();
            }

            if (query.QueryType != QueryType.InstancesColors)
                throw new InvalidOperationException("Query type must be 'InstancesColors'.");

            CheckColumnCatalog(modelVersion);

            var metadata = modelVersion.ColumnCatalog.QuantityMetadata;
            var sql = SqlQueryVisitor.Write(query, modelVersion.ColumnCatalog);

            using (var command = Connection.CreateCommand(sql))
            {
                command.CommandTimeout = CommandTimeout;
                using (var reader = command.ExecuteReader())
                {
                    var instances = TakeoffInstanceReader.Read(reader, metadata, modelVersion);
                    return instances;
                }
            }
        }

        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(
            Query query
            , int? expandLevel
            , IList<List<string>> nodePaths
            , params ModelVersion[] modelVersions
        )
        {
            // The guards run in order: a null array throws first, then an empty array, then a
            // query that is not a hierarchy.
            if (modelVersions == null) throw new ArgumentNullException("modelVersions");
            if (!modelVersions.Any()) throw new InvalidOperationException("Need at least one model version to run hierarchy");
            if (query.QueryType != QueryType.Hierarchy) throw new InvalidOperationException("Query type must be 'Hierarchy'.");

            var columnCatalogs = new List<IModelVersionColumnCatalog>();
            foreach (var modelVersion in modelVersions)
            {
                CheckColumnCatalog(modelVersion);
                columnCatalogs.Add(modelVersion.ColumnCatalog);
            }

            // The federated catalog is used only for merged quantity metadata across all versions.
            // The SQL writer receives the separate catalogs.
            var catalog = new FederatedColumnCatalog(columnCatalogs);
            var sql = SqlQueryVisitor.Write(query, columnCatalogs.ToArray());

            return HydrateTakeoffHierarchy(query, expandLevel, catalog.QuantityMetadataWithCurrency, sql, nodePaths);
        }

        public async Task<IEnumerable<DynamicPropertiesObject>> GetTakeoffHierarchyAsync(
            Query query
            , int? expandLevel
            , IList<List<string>> nodePaths
            , CancellationToken cancellation
            , params ModelVersion[] modelVersions
        )
        {
            // This stopwatch times the whole call, including validation. The second one times only
            // the catalog checks.
            Stopwatch sw = Stopwatch.StartNew();

            if (modelVersions == null) throw new ArgumentNullException("modelVersions");
            if (!modelVersions.Any()) throw new InvalidOperationException("Need at least one model version to run hierarchy");
            if (query.QueryType != QueryType.Hierarchy) throw new InvalidOperationException("Query type must be 'Hierarchy'.");

            var columnCatalogs = new List<IModelVersionColumnCatalog>();
            
            Stopwatch sw2 = Stopwatch.StartNew();

            foreach (var modelVersion in modelVersions)
            {
                // Catalogs are checked one at a time, in array order, and each is awaited before
                // the next one starts.
                await CheckColumnCatalogAsync(modelVersion);
                columnCatalogs.Add(modelVersion.ColumnCatalog);
            }

            sw2.Stop();
            Logger.LogDebug("[TIMING] CheckColumnCatalogAsync took {ms} ms", sw2.ElapsedMilliseconds);

            var catalog = new FederatedColumnCatalog(columnCatalogs);

            var sql = SqlQueryVisitor.Write(query, columnCatalogs.ToArray());

            var result = await HydrateTakeoffHierarchyAsync(query,
                                                            expandLevel,
                                                            catalog.QuantityMetadataWithCurrency,
                                                            sql,
                                                            nodePaths,
                                                            cancellation);

            sw.Stop();
            Logger.LogDebug("[TIMING] GetTakeoffHierarchyAsync took {ms} ms", sw.ElapsedMilliseconds);

            return result;
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order, parent before its descendants. For root A with
        /// children B (which holds C) and D, it yields A, B, C, D.
        /// </summary>
        private IEnumerable<TakeoffBase> GetAllTakeoffs(TakeoffBase takeoff)
        {
            yield return takeoff;
            if (takeoff.HasChildren)
            {
                foreach (var child in takeoff.Children.SelectMany(GetAllTakeoffs))
                {
                    yield return child;
                }
            }
        }
        

        /// <summary>
        /// Values change only when isComparison is true. Otherwise the input is walked and returned
        /// as given. The changes are made on the takeoff objects themselves, and the same sequence
        /// is returned.
        /// </summary>
        private IEnumerable<T> ReplaceUnits<T>(IEnumerable<T> takeoffs, bool isComparison = false) where T : TakeoffBase
        {
            if (takeoffs == null)
            {
                return Enumerable.Empty<T>();
            }
            var allTakeoffs = takeoffs.SelectMany(GetAllTakeoffs);
            foreach (var takeoff in allTakeoffs)
            {
                if (takeoff != null && takeoff.Properties != null)
                {
                    if (isComparison)
                    {
                        // Picks quantity properties whose names start with Primary_ or Secondary_,
                        // leaving out the four named totals, and groups them by the text after the
                        // first underscore. For example, Primary_Area and Secondary_Area both fall
                        // into group "Area".
                        foreach (var duplicateProperty in takeoff.Properties
                            .Where(p => p is TakeoffQuantity && (p.Name.IndexOf("Primary_") == 0 || p.Name.IndexOf("Secondary_") == 0) && !p.Name.In("Primary_TakeoffQuantityValue", "Primary_Count", "Secondary_TakeoffQuantityValue", "Secondary_Count"))
                            .GroupBy(p => p.Name.Substring(p.Name.IndexOf("_") + 1)))
                        {
                            // Sorting by name puts the Primary_ entry before the Secondary_ one,
                            // so d[0] is primary whenever both are present.
                            var d = duplicateProperty.OrderBy(p => p.Name).ToList();
                            // With Primary_Area = 10 and Secondary_Area = 4, the unprefixed Area
                            // property becomes 10 − 4 = 6. A group with any count other than two
                            // goes to the branches below, which use only its first entry.
                            if (d.Count == 2)
                            {
                                takeoff.Properties[duplicateProperty.Key].Value = d[0].Value - d[1].Value;
                            }
                            else if (d[0].Name.IndexOf("Primary_") == 0)
                            {
                                // Found only in the primary version, so the difference is the
                                // primary value itself.
                                takeoff.Properties[duplicateProperty.Key].Value = d[0].Value;
                            }
                            else
                            {
                                // Found only in the secondary version, so it counts as removed and
                                // the value is negated. A secondary of 4 gives −4.
                                takeoff.Properties[duplicateProperty.Key].Value = -d[0].Value;
                            }
                        }
                    }
                }
            }
            return takeoffs;
        }

        private IEnumerable<TakeoffBase> HydrateTakeoffHierarchy(
            Query query
            , int? expandLevel
            , IDictionary<string, PropertyMetadata> metadata
            , string sql
            , IList<List<string>> nodepaths = null
        )
        {
            // Builds the tree from level 0 of the rollup buckets. Null is passed because there are
            // no catalog pairs outside comparisons.
            var rollup = GetRollupDictionary(sql, metadata, query);
            return HydrateTakeoffHierarchy(query, rollup, query.GroupSpecification, 0, expandLevel, null, nodepaths);
        }

        private async Task<IEnumerable<TakeoffBase>> HydrateTakeoffHierarchyAsync(
            Query query
            , int? expandLevel
            , IDictionary<string, PropertyMetadata> metadata
            , string sql
            , IList<List<string>> nodepaths = null
            , CancellationToken cancellation = default(CancellationToken)
        )
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Only the database read is awaited. Building the tree after it runs synchronously on
            // the buckets already read.
            var rollup = await GetRollupDictionaryAsync(sql, metadata, query, cancellation);
            var result = HydrateTakeoffHierarchy(query, rollup, query.GroupSpecification, 0, expandLevel, null, nodepaths);

            sw.Stop();
            Logger.LogDebug("[TIMING] HydrateTakeoffHierarchyAsync took {ms} ms", sw.ElapsedMilliseconds);

            return result;
        }

        /// <summary>
        /// For each pair, both versions' metadata is filtered by the predicate and intersected by
        /// PropertyName, so only columns present in both versions remain. Intersect keeps the
        /// primary version's entries. The results of all pairs are then combined with Union.
        /// </summary>
        public IEnumerable<PropertyMetadata> GetAvailableComparisonColumns(Func<PropertyMetadata, bool> predicate, params ModelVersionPair[] versionPairs)
        {
            IEnumerable<PropertyMetadata> kvpMetadata = new List<PropertyMetadata>();
            Array.ForEach(versionPairs, vp =>
            {
                var primaryMetadata = GetPropertyMetadata(vp.PrimaryModelVersion).Where(predicate);
                var secondaryMetadata = GetPropertyMetadata(vp.SecondaryModelVersion).Where(predicate);
                // The result is a deferred LINQ chain built up over every pair. It is evaluated
                // when the caller enumerates it.
                kvpMetadata = kvpMetadata.Union(primaryMetadata.Intersect(secondaryMetadata, new DynamicComparer<PropertyMetadata>((x, y) => x.PropertyName == y.PropertyName, z => z.PropertyName.GetHashCode())));
            });

            return kvpMetadata;
        }

        public async Task<IEnumerable<PropertyMetadata>> GetAvailableComparisonColumnsAsync(Func<PropertyMetadata, bool> predicate, params ModelVersionPair[] versionPairs)
        {
            IEnumerable<PropertyMetadata> union = new List<PropertyMetadata>();
            foreach (var pair in versionPairs)
            {
                var primaryMetadata = (await GetPropertyMetadataAsync(pair.PrimaryModelVersion)).Where(predicate);
                var secondaryMetadata = (await GetPropertyMetadataAsync(pair.SecondaryModelVersion)).Where(predicate);
                // Same logic as the synchronous version, except that each version's metadata is
                // awaited in turn, primary before secondary.
                union = union.Union(primaryMetadata.Intersect(secondaryMetadata, new DynamicComparer<PropertyMetadata>((x, y) => x.PropertyName == y.PropertyName, z => z.PropertyName.GetHashCode())));
            }
            return union;
        }

        public bool IsPropertyMetaDataValidForComparison(PropertyMetadata x)
        {
            // Accepts quantities and the numeric SQL types float, int and bigint, which are the
            // values ReplaceUnits can subtract.
            return x.IsQuantity || x.DataType == "float" || x.DataType == "int" || x.DataType == "bigint";
        }

        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, int? expandLevel = null, params ModelVersionPair[] versionPairs)
        {
            if (!query.IsComparison) throw new InvalidOperationException("Query type must be Comparison.");
            if (query.QueryType != QueryType.Hierarchy) throw new InvalidOperationException("Query type must be 'Hierarchy'.");

            var comparisonGrouping = new Dictionary<string, PropertyMetadata>();
            // Select is lazy: the catalog checks and the filling of comparisonGrouping happen only
            // when ToArray runs below. This must occur before GetRollupDictionary reads
            // comparisonGrouping. When several pairs share a key, the later pair's metadata
            // replaces the earlier one.
            var catalogPairs = versionPairs.Select(vp =>
            {
                CheckColumnCatalog(vp.PrimaryModelVersion);
                CheckColumnCatalog(vp.SecondaryModelVersion);
                var primaryCatalog = vp.PrimaryModelVersion.ColumnCatalog;
                var secondaryCatalog = vp.SecondaryModelVersion.ColumnCatalog;
                var properties = ComparisonPropertyMetadata(secondaryCatalog, primaryCatalog);
                properties.ToList().ForEach(x => comparisonGrouping[x.Key] = x.Value);
                return new ColumnCatalogPair(primaryCatalog, secondaryCatalog);
            });

            var columnCatalogs = catalogPairs.ToArray();
            var sql = SqlQueryVisitor.Write(query, GetAvailableComparisonColumns(IsPropertyMetaDataValidForComparison, versionPairs), columnCatalogs);
            // No query is passed here, so the row reader gets null for it.
            var rollup = GetRollupDictionary(sql, comparisonGrouping);
            // Passing true makes ReplaceUnits turn each Primary_/Secondary_ pair into a difference
            // across the whole tree.
            return ReplaceUnits(HydrateTakeoffHierarchy(query, rollup, query.GroupSpecification, 0, expandLevel, columnCatalogs), true);
        }

        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(
            Query query
            , ModelVersion primaryModelVersion
            , ModelVersion secondarymodelVersion
            , int? expandLevel = null
        )
        {
            // Wraps the two versions in a single pair and uses the comparison overload. Its
            // version check runs inside that overload.
            return this.GetTakeoffHierarchy(query, expandLevel, new ModelVersionPair() { PrimaryModelVersion = primaryModelVersion, SecondaryModelVersion = secondarymodelVersion });
        }

        /// <summary>
        /// Returns the rows bucketed by grouping level, keeping the order in which the reader
        /// supplied them. For rows at levels 0, 1 and 1, the result is {0: [r1], 1: [r2, r3]}. With
        /// no rows, the dictionary is empty.
        /// </summary>
        private Dictionary<int, IList<DynamicPropertiesObject>> GetRollupDictionary(string sql, IDictionary<string, PropertyMetadata> metadata, Query query = null)
        {
            var rollups = new Dictionary<int, IList<DynamicPropertiesObject>>();
            try
            {
                using (var command = Connection.CreateCommand(sql))
                {
                    command.CommandTimeout = TakeoffRepository.CommandTimeout;
                    using (var reader = command.ExecuteReader())
                    {
                        // The callback reads the grouping level from the reader while it is still
                        // on the row just read. The value must be an int for the cast to work.
                        DynamicPropertiesReader.ReadAll(reader, 0, metadata, query, props =>
                        {
                            // Create properties object
                            var obj = new DynamicPropertiesObject
                            {
                                Properties = props
                            };

                            // Add to correct rollup level
                            int level = (int)reader[GroupingLevelPropertyName];
                            if (rollups.ContainsKey(level))
                            {
                                rollups[level].Add(obj);
                            }
                            else
                            {
                                rollups[level] = new List<DynamicPropertiesObject> { obj };
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMessage = $"SQL exception encountered.  SQL query: {sql}, SQL Exception: {ex}";
                Logger.LogError(ex.ToString());
                Logger.LogError(errorMessage);
                // Every failure, including one thrown from the callback, is logged twice and
                // rethrown as a plain Exception. It carries the SQL text and keeps the original
                // error as its inner exception.
                throw new Exception(errorMessage, ex);
            }

            return rollups;
        }
    }
}
