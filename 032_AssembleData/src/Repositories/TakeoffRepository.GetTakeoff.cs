using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Core;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NewRelic.Api.Agent;

namespace Assemble.Data.Repositories {
public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances {

    #region GetTakeoff

    [Trace]
    public async Task<IEnumerable<TakeoffInstance>> GetTakeoffAsync(IEnumerable<ModelVersion> versions, FederatedColumnCatalog federatedColumnCatalog,
        Query query, CancellationToken cancellation) {
        // One catalog per version, in the same order as the versions, because the visitor pairs
        // them positionally.
        var columnCatalog = versions.Select(federatedColumnCatalog.GetColumnCatalog).ToArray();
        var sqlQuery = SqlQueryVisitor.Write(query, columnCatalog);
        // Because we are wrapping the whole takeoff in another select which is to support the group expansion, We need a different kind of parameter replacement.
        sqlQuery = sqlQuery.Replace("select * from groups\r\nUNION ALL", string.Empty);
        // The filter keeps only rows one level below the requested grouping: with two group-by
        // fields set, only GroupingLevel 3 is returned. The replacement matches the exact text the
        // visitor writes, so a change in its formatting silently drops the filter.
        sqlQuery = sqlQuery.Replace("select * from typesAndInstances", $"select * from typesAndInstances \nWhere GroupingLevel = {(query.GroupSpecification.GroupByFieldsAndValues.Count + 1)}");
        using var reader = await Connection.ExecuteReaderAsync(new CommandDefinition(sqlQuery,
            cancellationToken: cancellation, flags: CommandFlags.NoCache));
        return await TakeoffInstanceReader.ReadAsync(reader, federatedColumnCatalog.QuantityMetadata, cancellation);
    }

    [Trace]
    public async Task<IEnumerable<DynamicPropertiesObject>> GetRelatedInstancesAsync(Query query, ModelVersionPair[] versionPairs, int? expandLevel) {
        // Both checks are needed: the query must be a comparison and also of hierarchy type before
        // the comparison catalogs and hierarchy hydration apply.
        if (!query.IsComparison) {
            throw new InvalidOperationException("Query type must be Comparison.");
        }
        if (query.QueryType != QueryType.Hierarchy) {
            throw new InvalidOperationException("Query type must be 'Hierarchy'.");
        }

        // We need to know the available columns across all the versions so after we make the query we can group by type and instance meaning we expect
        // instances of the same type and id but there is no guarantee that the ddt will have the same columns..though that would be ideal.
        var mergedMetadata = new Dictionary<string, PropertyMetadata>();
        // The selector runs concurrently, so every catalog fetch writes into the same
        // non-thread-safe dictionary under a lock.
        var columnCatalog = await Task.WhenAll(versionPairs.Select(async vp => {
            // The column name used to merge the type and instance are the same.
            var comparisonCatalog = await modelContext.FetchComparisonCatalogAsync(vp.ModelId1, vp.Version1Id, vp.Version2Id, default);
            foreach (var propMeta in comparisonCatalog.Between.Union(comparisonCatalog.OnlyIn1).Union(comparisonCatalog.OnlyIn2)) {
                // TryAdd keeps the first metadata seen for a column name; later versions with the
                // same NameInDb do not overwrite it, and which one wins depends on fetch
                // completion order.
                lock (mergedMetadata) {
                    mergedMetadata.TryAdd(propMeta.NameInDb, propMeta);
                }
            }

            return new ColumnCatalogPair(vp, comparisonCatalog.Between, comparisonCatalog.OnlyIn1, comparisonCatalog.OnlyIn2);
        }));

        var columnCatalogPairs = columnCatalog.ToArray();
        var sqlQuery = SqlQueryVisitor.Write(query, GetAvailableComparisonColumns(IsPropertyMetaDataValidForComparison, versionPairs), columnCatalogPairs);

        var rollupDictionary = await GetRollupDictionaryAsync(sqlQuery, mergedMetadata, null, default);

        // Hydration starts at level 0 with no parent, and units are filled in on the finished
        // tree.
        return ReplaceUnits(HydrateTakeoffHierarchy(query, rollupDictionary, query.GroupSpecification, 0,
            expandLevel, columnCatalogPairs, null), true);
    }

    #endregion

}

}
