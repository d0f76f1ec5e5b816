/*
 * Builds SQL through SqlQueryVisitor and runs it on the shared Connection with Dapper, returning
 * element selections, column catalogs, a grouped tree hierarchy and merged instance rules. Each
 * public operation has a synchronous and an asynchronous form that follow the same steps. The tree
 * methods fetch the column catalog first, because both the SQL writer and the rollup reader depend
 * on it. Rule merging splits a rule's conditions into additions and removals, then runs one SQL
 * merge per group through the three-argument overload, and the first merge's result feeds the
 * second.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Core.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Dapper;
using Newtonsoft.Json;
using dto = Assemble.Common.Dto;
using Assemble.Data.Readers;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : Assemble.Data.Interfaces.ITakeoffRepository, Assemble.Domain.Interfaces.IMergeInstances
    {
        /// <summary>
        /// Throws on null queries or category name before any SQL is built, then returns one
        /// (SourceId, Name) tuple for each row the generated selection SQL yields, in row order.
        /// </summary>
        public List<Tuple<long, string>> GetElementSelections(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, string categoryName, long sourceDocumentId = 0)
        {
            var items = new List<Tuple<long, string>>();
            if (queries == null) throw new ArgumentNullException(nameof(queries));
            if (categoryName == null) throw new ArgumentNullException(nameof(categoryName));

            string sql = SqlQueryVisitor.GetFederatedElementSelectionsSql(queries, columnCatalog, categoryName);

            items.AddRange(Connection.Query(sql).Select(r => new Tuple<long, string>(r.SourceId, r.Name)));

            return items;
        }

        /// <summary>
        /// Returns the same result as GetElementSelections, but CommandFlags.NoCache skips Dapper's
        /// query cache for this SQL text, and the token is passed into the command so cancelling
        /// stops the running query.
        /// </summary>
        public async Task<List<Tuple<long, string>>> GetElementSelectionsAsync(
            Dictionary<ModelVersion, EditQuery> queries,
            FederatedColumnCatalog columnCatalog,
            string categoryName,
            long sourceDocumentId = 0,
            CancellationToken cancellation = default)
        {
            var result = new List<Tuple<long, string>>();

            if (queries == null)
                throw new ArgumentNullException(nameof(queries));

            if (categoryName == null)
                throw new ArgumentNullException(nameof(categoryName));

            string sql = SqlQueryVisitor.GetFederatedElementSelectionsSql(
                queries,
                columnCatalog,
                categoryName
            );

            // Async Dapper query returns dynamic rows
            var rows = await Connection.QueryAsync(
                new CommandDefinition(
                    sql,
                    flags: CommandFlags.NoCache,
                    cancellationToken: cancellation
                )
            );

            // Map dynamic rows to tuples
            result.AddRange(
                rows.Select(r => new Tuple<long, string>(r.SourceId, r.Name))
            );

            return result;
        }

        /// <summary>
        /// CheckColumnCatalog is called only for its effect on modelVersion; the catalog is then
        /// read back from the model version itself.
        /// </summary>
        public IModelVersionColumnCatalog GetColumnCatalog(ModelVersion modelVersion)
        {
            this.CheckColumnCatalog(modelVersion);

            return modelVersion.ColumnCatalog;
        }

        public async Task<IModelVersionColumnCatalog> GetColumnCatalogAsync(ModelVersion modelVersion)
        {
            // This overload always requests loaded metadata and cannot be cancelled.
            await CheckColumnCatalogAsync(modelVersion, true, CancellationToken.None);

            return modelVersion.ColumnCatalog;
        }

        public async Task<IModelVersionColumnCatalog> GetColumnCatalogAsync(ModelVersion modelVersion, bool ensureMetadataLoaded, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the catalog read resume without returning to the caller's
            // synchronization context.
            await CheckColumnCatalogAsync(modelVersion, ensureMetadataLoaded, cancellationToken).ConfigureAwait(false);

            return modelVersion.ColumnCatalog;
        }

        public IEnumerable<DynamicPropertiesObject> GetTreeHierarchy(Query query, ModelVersion modelVersion)
        {
            var columnCatalog = this.GetColumnCatalog(modelVersion);

            // Generate the SQL
            string sql = SqlQueryVisitor.Write(query, columnCatalog);
            // The rollup reader groups the query rows into lists keyed by an integer, using the
            // catalog's metadata dictionary to interpret columns.
            Dictionary<int,IList<DynamicPropertiesObject>> dictionary = this.GetRollupDictionary(sql, columnCatalog.MetadataDictionary);

            // The hierarchy is built from the query's group specification starting at 0 with a
            // null argument, and ReplaceUnits is applied to the finished tree before it is
            // returned.
            return ReplaceUnits(HydrateTakeoffHierarchy(query, dictionary, query.GroupSpecification, 0, null));
        }

        public async Task<IEnumerable<DynamicPropertiesObject>> GetTreeHierarchyAsync(Query query, ModelVersion modelVersion)
        {
            var columnCatalog = await this.GetColumnCatalogAsync(modelVersion);
            
            // Generate the SQL
            string sql = SqlQueryVisitor.Write(query, columnCatalog);
            Dictionary<int, IList<DynamicPropertiesObject>> dictionary = await this.GetRollupDictionaryAsync(sql, columnCatalog.MetadataDictionary);

            return ReplaceUnits(HydrateTakeoffHierarchy(query, dictionary, query.GroupSpecification, 0, null));
        }

        /// <summary>
        /// Conditions that are GUID references are dropped. The rule's own conditions count as
        /// additions. For example, on a rule with IsExcluded false, an instance-set constraint
        /// holding ids 5 and 6 with IsExcluded false is added, and one holding id 7 with IsExcluded
        /// true is removed.
        /// </summary>
        public InstanceRule MergeInstanceRule(InstanceRule rule)
        {
            var conditions = rule.Conditions.Where(c => !c.IsGuidReference()).ToList();
            var removeConditions = new List<Condition>();
            foreach (var c in rule.Constraints.Where(x => x.Property == InstanceRule.InstanceSetProperty))
            {
                var cc = c.Conditions.Where(c => !c.IsGuidReference());
                // A constraint whose exclusion flag matches the rule's widens the set, while an
                // opposite flag subtracts from it.
                if (c.IsExcluded == rule.IsExcluded)
                {
                    conditions.AddRange(cc);
                }
                else
                {
                    removeConditions.AddRange(cc);
                }
            }

            InstanceRule instanceRule = rule;

            // Additions are merged before removals, and the removal pass works on the rule the
            // addition produced. A null result from the first pass skips the second.
            if (conditions.Any())
            {
                instanceRule = this.MergeInstanceRule(instanceRule, conditions);
            }

            if (instanceRule != null && removeConditions.Any())
            {
                instanceRule = this.MergeInstanceRule(instanceRule, removeConditions, false);
            }

            return instanceRule;
        }

        /// <summary>
        /// Same split and merge order as MergeInstanceRule, with each merge pass awaited in turn.
        /// </summary>
        public async Task<InstanceRule> MergeInstanceRuleAsync(InstanceRule rule)
        {
            var conditions = rule.Conditions.Where(c => !c.IsGuidReference()).ToList();
            var removeConditions = new List<Condition>();
            foreach (var c in rule.Constraints.Where(x => x.Property == InstanceRule.InstanceSetProperty))
            {
                var cc = c.Conditions.Where(c => !c.IsGuidReference());
                if (c.IsExcluded == rule.IsExcluded)
                {
                    conditions.AddRange(cc);
                }
                else
                {
                    removeConditions.AddRange(cc);
                }
            }

            InstanceRule instanceRule = rule;

            // Additions are merged before removals, and the removal pass works on the rule the
            // addition produced. A null result from the first pass skips the second.
            if (conditions.Any())
            {
                instanceRule = await this.MergeInstanceRuleAsync(instanceRule, conditions);
            }

            if (instanceRule != null && removeConditions.Any())
            {
                instanceRule = await this.MergeInstanceRuleAsync(instanceRule, removeConditions, false);
            }

            return instanceRule;
        }

        public InstanceRule MergeInstanceRule(InstanceRule rule, IEnumerable<Condition>? conditions, bool add = true)
        {
            // When there is nothing to merge, the rule is returned unchanged and no query runs.
            if (conditions == null || !conditions.Any())
            {
                return rule;
            }

            // Values are converted with the invariant culture, and only those that parse as a long
            // are kept, so the values 12, "abc" and 40 yield "where SourceId in (12,40)".
            string conditionClause = "\nwhere SourceId in (" + string.Join(",", conditions
                .Select(x => Convert.ToString(x.Value, CultureInfo.InvariantCulture))
                .Where(v => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long _))) + ")";

            // Generate the SQL
            string sql = SqlQueryVisitor.MergeInstanceRuleSql(rule, conditionClause, add);
            // Only the first row is read, and its Guid and Count describe the merged instance set.
            var row = Connection.Query(sql).First();

            // A count of zero means the merged set is empty, and the null result makes the
            // one-argument overload skip its removal pass.
            if (row.Count == 0)
            {
                return null;
            }

            // The new rule carries over only IsExcluded, TargetId and VersionId from the input.
            // The input's conditions and constraints are not copied.
            return new InstanceRule(row.Guid, row.Count)
            {
                IsExcluded = rule.IsExcluded,
                TargetId = rule.TargetId,
                VersionId = rule.VersionId
            };
        }
    }
}
