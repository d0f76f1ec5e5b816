/*
 * Merges takeoff instance rules by running generated SQL on the repository connection and turning
 * the returned Guid and Count row into InstanceRule objects. MergeInstanceRuleAsync merges one
 * rule with a list of condition values. MergeInstanceRules and MergeInstanceRulesAsync follow the
 * same flow, one lazily and one eagerly. Each first derives the exclusion flag and rule lists from
 * the action. With no usable existing rules, they build a single instance set from the new rules;
 * otherwise each existing rule gets a Guid and is then merged with the new rules or passed
 * through.
 */
using Assemble.Common.Data.Core;
using Assemble.Common.Dto;
using Assemble.Data.Interfaces;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Interfaces;
using Assemble.Data.Readers;
using Dapper;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using MicroOrm.Dapper.Repositories.SqlGenerator.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        public async Task<InstanceRule> MergeInstanceRuleAsync(InstanceRule rule, IEnumerable<Condition> conditions, bool add = true)
        {
            if (conditions == null || !conditions.Any())
            {
                return rule; // If there are no conditions that would result in empty InstanceRule, don't waste time, return 'as is'
            }

            // Dapper expands the @SourceIds list parameter into an IN list, so each condition's
            // Value becomes one SourceId to match.
            var whereClause = "\nwhere SourceId in @SourceIds";
            var mergeSql = SqlQueryVisitor.MergeInstanceRuleSql(rule, whereClause, add);

            var rows = await Connection.QueryAsync(mergeSql, new { SourceIds = conditions.Select(x => x.Value).ToList() });
            // The merge SQL is read as a single row with Guid and Count columns; First throws if
            // the query returns no rows.
            var result = rows.First();

            // Only the identity and count come from the database; IsExcluded, TargetId and
            // VersionId are copied from the input rule.
            return result.Count == 0
                ? null // Intersection is empty, no InstanceRule was created.
                : new InstanceRule(result.Guid, result.Count)
                {
                    IsExcluded = rule.IsExcluded,
                    TargetId = rule.TargetId,
                    VersionId = rule.VersionId,
                };
        }

        /// <summary>
        /// An iterator, so no SQL runs until the caller enumerates it, and enumerating twice runs
        /// every query again.
        /// </summary>
        public IEnumerable<InstanceRule> MergeInstanceRules(ModelVersion version, IEnumerable<InstanceRule> existingRules, IEnumerable<Rule> newRules,
            Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter,
            RuleAction action)
        {
            var (isExcluded, existingInstanceRules, rules) = InitializeMergeInstanceRulesVariables(existingRules, newRules, action);
            // With no existing rules, or only empty ones, a single set built from the new rules
            // replaces them.
            if (!existingInstanceRules.Any() || existingInstanceRules.All(r => r.IsEmpty()))
            {
                yield return CreateInstanceSet(version, rules, filterRuleConverter, isExcluded);
                yield break;
            }

            foreach (var instanceRule in existingInstanceRules)
            {
                var (guid, setExclusion, mergeWith) = InitializeVariablePreviousRules(instanceRule);
                // An empty Guid means the existing rule has no stored set yet; one is created so
                // the merge query has a Guid to work on, and SetGuidAndMergeWith updates guid and
                // mergeWith through ref.
                if (guid == Guid.Empty)
                {
                    var newInstanceRule = CreateInstanceSet(version, new InstanceRule[] { instanceRule }, filterRuleConverter, setExclusion);
                    SetGuidAndMergeWith(newInstanceRule, ref guid, ref mergeWith);
                }

                if (rules.Any())
                {
                    // The column catalog is fetched again for each existing rule that is merged.
                    var columnCatalog = GetColumnCatalog(version);
                    var sql = GetSqlQuery(isExcluded, setExclusion, guid, version, rules, columnCatalog, filterRuleConverter);
                    var row = Connection.Query(sql).First();
                    yield return CreateInstanceRule(row.Guid, row.Count, version.ModelId, version.Id, setExclusion);
                }
                else
                {
                    // Without new rules, the existing rule's merge target is returned as is, after
                    // any Guid assignment above.
                    yield return mergeWith;
                }
            }
        }


        /// <summary>
        /// Same steps as MergeInstanceRules, but it awaits each query in turn and returns a fully
        /// built list.
        /// </summary>
        public async Task<IEnumerable<InstanceRule>> MergeInstanceRulesAsync(ModelVersion version, IEnumerable<InstanceRule> existingRules, IEnumerable<Rule> newRules,
            Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter,
            RuleAction action)
        {
            var (isExcluded, existingInstanceRules, rules) = InitializeMergeInstanceRulesVariables(existingRules, newRules, action);
            var result = new List<InstanceRule>();

            if (!existingInstanceRules.Any() || existingInstanceRules.All(r => r.IsEmpty()))
            {
                result.Add(await CreateInstanceSetAsync(version, rules, filterRuleConverter, isExcluded));
                return result;
            }

            foreach (var instanceRule in existingInstanceRules)
            {
                var (guid, setExclusion, mergeWith) = InitializeVariablePreviousRules(instanceRule);
                if (guid == Guid.Empty)
                {
                    var newInstanceRule = await CreateInstanceSetAsync(version, new InstanceRule[] { instanceRule }, filterRuleConverter, setExclusion);
                    SetGuidAndMergeWith(newInstanceRule, ref guid, ref mergeWith);
                }

                if (rules.Any())
                {
                    var columnCatalog = await GetColumnCatalogAsync(version);
                    var sql = GetSqlQuery(isExcluded, setExclusion, guid, version, rules, columnCatalog, filterRuleConverter);
                    // Each existing rule adds exactly one result, so the list keeps the order and
                    // count of the existing rules.
                    var rows = await Connection.QueryAsync(sql);
                    var row = rows.First();

                    result.Add(CreateInstanceRule(row.Guid, row.Count, version.ModelId, version.Id, setExclusion));
                }
                else
                {
                    result.Add(mergeWith);
                }
            }

            return result;
        }
    }
}
