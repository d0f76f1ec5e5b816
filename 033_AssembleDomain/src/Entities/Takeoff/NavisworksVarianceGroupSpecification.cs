/*
 * Wraps another group specification and reuses its select clauses and join criteria, while
 * grouping by extra leading columns. The constructor raises Level by one, or by two when more than
 * one version pair is given. It then places the model name column (only with several pairs) and
 * the instance difference column ahead of the wrapped specification's own grouping fields.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    using System;

    public class NavisworksVarianceGroupSpecification : GroupSpecification
    {
        private const string InstanceDifferenceColumnName = "CombinedInstanceDifference";

        private readonly GroupSpecification _groupSpecification;

        public NavisworksVarianceGroupSpecification(GroupSpecification groupSpecification, params ModelVersionPair[] versionPairs)
        {
            if (groupSpecification == null)
            {
                throw new ArgumentNullException(nameof(groupSpecification));
            }

            _groupSpecification = groupSpecification;
            Level = groupSpecification.Level + 1;

            // A null array or a single pair skips the model name grouping and its extra level.
            if (versionPairs != null && versionPairs.Length > 1)
            {
                Level += 1;
                GroupByFieldsAndValues.Add(new Tuple<string, string>(Constants.AssembleModelNameProperty, null));
            }

            GroupByFieldsAndValues.Add(new Tuple<string, string>(InstanceDifferenceColumnName, null));
            // The wrapped fields are appended after the new columns, so the added columns always
            // come first in the grouping order.
            foreach (var tuple in groupSpecification.GroupByFieldsAndValues)
            {
                GroupByFieldsAndValues.Add(tuple);
            }
        }

        public override string SelectClause => _groupSpecification.SelectClause;

        public override string SelectClauseWithAlias => _groupSpecification.SelectClauseWithAlias;

        public override string GetFullOuterJoinAliasCriteria(string alias1, string alias2)
        {
            return _groupSpecification.GetFullOuterJoinAliasCriteria(alias1, alias2);
        }
    }
}
