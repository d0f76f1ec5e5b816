/*
 * Intersects a rule with an existing instance rule for one model version by running a single SQL
 * query and reading back one row of Guid, Count and DeleteRule. A copy of the rule with exclusion
 * switched off is built into an instance-set query. That query, the version's column catalog and
 * the instance rule are turned into SQL by SqlQueryVisitor. The synchronous form returns the
 * DeleteRule flag and hands back any new rule through an out parameter; the async form puts both
 * into an InstanceRuleIntersection.
 */
using System.Linq;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Interfaces;
using Dapper;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : Assemble.Data.Interfaces.ITakeoffRepository, Assemble.Domain.Interfaces.IMergeInstances
    {
        /// <summary>
        /// Returns the row's DeleteRule flag. resultingRule is non-null only when Count is non-zero
        /// and DeleteRule is false.
        /// </summary>
        public bool GetInstanceRuleIntersection(Assemble.Domain.Entities.ModelVersion version, Rule ruleToIntersect,
            InstanceRule instanceRule, System.Func<System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>, Assemble.Domain.Interfaces.IModelVersionColumnCatalog, System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>> filterRuleConverter,
            out InstanceRule resultingRule)
        {
            if (version == null)
            {
                throw new System.ArgumentNullException("version");
            }
            if (ruleToIntersect == null)
            {
                throw new System.ArgumentNullException("ruleToIntersect");
            }
            // Assigned before the query runs, so it stays null whenever no new rule is built.
            resultingRule = null;

            var ruleCopy = ruleToIntersect.Copy();

            // Exclusion is switched off on the copy; ruleToIntersect itself is never toggled here.
            ruleCopy.ToggleExclusion(false);

            var query = GetInstanceSetQuery(version, new[] { ruleCopy }, filterRuleConverter);
            // The setting falls back to false when it is not configured.
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);

            var columnCatalog = GetColumnCatalog(version);

            var command = Assemble.Data.Readers.SqlQueryVisitor.GetInstanceRuleIntersectionSql(query, columnCatalog, instanceRule);

            // Only the first row is read, and LINQ First throws if the query returns no rows.
            dynamic queryRow = Connection.Query(command).First();

            dynamic guid = queryRow.Guid;
            dynamic count = queryRow.Count;
            // With Count 0, or with DeleteRule true, no rule is built. With Count 5 and DeleteRule
            // false, the new rule gets the row's Guid and 5 and keeps instanceRule's exclusion
            // flag.
            if (count != 0 && !queryRow.DeleteRule)
            {
                resultingRule = new InstanceRule(guid, count)
                {
                    IsExcluded = instanceRule.IsExcluded,
                    TargetId = columnCatalog.ModelId,
                    VersionId = version.Id
                };
            }
            // The flag is returned whether or not a resulting rule was built.
            return queryRow.DeleteRule;
        }

        /// <summary>
        /// Same steps as GetInstanceRuleIntersection. ResultingRule is only assigned under the same
        /// Count and DeleteRule condition.
        /// </summary>
        public async System.Threading.Tasks.Task<Assemble.Data.Interfaces.InstanceRuleIntersection> GetInstanceRuleIntersectionAsync(Assemble.Domain.Entities.ModelVersion version, Rule ruleToIntersect,
            InstanceRule instanceRule, System.Func<System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>, Assemble.Domain.Interfaces.IModelVersionColumnCatalog, System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>> filterRuleConverter)
        {
            if (version == null)
            {
                throw new System.ArgumentNullException("version");
            }
            if (ruleToIntersect == null)
            {
                throw new System.ArgumentNullException("ruleToIntersect");
            }

            Assemble.Data.Interfaces.InstanceRuleIntersection instanceRuleIntersection = new Assemble.Data.Interfaces.InstanceRuleIntersection();

            var ruleToIntersectDuplicate = ruleToIntersect.Copy();

            ruleToIntersectDuplicate.ToggleExclusion(false);

            var query = GetInstanceSetQuery(version, new[] { ruleToIntersectDuplicate }, filterRuleConverter);
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);

            var columnCatalog = await GetColumnCatalogAsync(version);

            var command = Readers.SqlQueryVisitor.GetInstanceRuleIntersectionSql(query, columnCatalog, instanceRule);

            var queryResult = await Connection.QueryAsync(command);
            dynamic queryRow = queryResult.First();

            dynamic guid = queryRow.Guid;
            dynamic count = queryRow.Count;
            if (count != 0 && !queryRow.DeleteRule)
            {
                instanceRuleIntersection.ResultingRule = new InstanceRule(guid, count)
                {
                    IsExcluded = instanceRule.IsExcluded,
                    TargetId = columnCatalog.ModelId,
                    VersionId = version.Id
                };
            }
            // Copies the row's DeleteRule flag, which the synchronous form returns instead.
            instanceRuleIntersection.CanDeleteHideRule = queryRow.DeleteRule;

            return instanceRuleIntersection;
        }
    }
}
