/*
 * Builds a where clause from the Filters list by grouping filters on the same property, combining
 * each group into one parenthesized expression, and joining the groups with AND. The plain,
 * prefixed and aliased variants share CreateFilter and differ only in which per-filter expression
 * the selector reads. Each variant is built on first read and cached, so Filters must be complete
 * before any clause is read. Within a group, numeric and text filters follow different rules, and
 * some all-negative groups get an extra OR for blank values.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    using Assemble.Domain.Entities.Schema;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class TakeoffFiltersWhereClauseGenerator : IWhereClauseGenerator
    {
        /// <summary>
        /// Joins property groups, and also the non-equality conditions inside a numeric group, such
        /// as two range bounds.
        /// </summary>
        public const string GroupOperation = " AND ";
        /// <summary>
        /// Used only to build the blank-value filter in ExpressionWithNulls.
        /// </summary>
        private IEnumerable<ColumnInfo> _assemblyCodeColumns;
        /// <summary>
        /// Cached clauses stay null until first read and are not rebuilt if Filters changes later.
        /// </summary>
        private string _whereClause;
        private string _whereClauseWithAlias;

        private string _whereClauseWithPrefix;

        private string _whereClauseWithPrefixExcludeInstanceSet;

        public TakeoffFiltersWhereClauseGenerator(IEnumerable<ColumnInfo> assemblyCodeColumns)
        {
            Filters = new List<TakeoffFilter>();
            _assemblyCodeColumns = assemblyCodeColumns;
        }

        public IList<TakeoffFilter> Filters { get; set; }

        /// <summary>
        /// Computed on every read, unlike the cached clauses.
        /// </summary>
        public IEnumerable<string> ColumnNames => Filters.Select(filter => filter.PropertyName).Distinct();
        
        public string WhereClause => _whereClause ?? (_whereClause = GetWhereClause());

        public string WhereClauseWithPrefix => _whereClauseWithPrefix ?? (_whereClauseWithPrefix = GetWhereClauseWithPrefix());

        public string WhereClauseWithPrefixExcludeInstanceSet =>
            _whereClauseWithPrefixExcludeInstanceSet ?? (_whereClauseWithPrefixExcludeInstanceSet = GetWhereClauseWithPrefix());

        public string WhereClauseWithAlias => _whereClauseWithAlias ?? (_whereClauseWithAlias = GetWhereClauseWithAlias());
        
        private string GetWhereClause()
        {
            return CreateFilter(f => f.FilterExpression);
        }

        private string GetWhereClauseWithPrefix()
        {
            return CreateFilter(f => f.FilterExpressionWithPrefixes);
        }

        private string GetWhereClauseWithAlias()
        {
            return CreateFilter(f => f.FilterExpressionWithAlias);
        }

        private string CreateFilter(Func<TakeoffFilter, string> expressionFunction)
        {
            // GroupBy keeps properties in order of first appearance. An empty Filters list gives
            // an empty string.
            var filterGroups = Filters.GroupBy(x => x.PropertyName);
            var filterGroupExpressions = filterGroups.Select(subfilter =>
                $"({GetNestedFilterExpression(subfilter, expressionFunction)})");

            return string.Join(GroupOperation, filterGroupExpressions);
        }

        private string GetNestedFilterExpression(IEnumerable<TakeoffFilter> filterGroup, Func<TakeoffFilter, string> expressionFunction)
        {
            // Materialized because the group is enumerated several times below.
            var filterGroupList = filterGroup.ToList();

            // Example: Length > 5 (A), Length < 10 (B) and Length = 20 (C) give "(A AND B) OR C".
            // With only A and B the result is "A AND B".
            if (filterGroupList.All(f => f.IsNumeric))
            {
                var expression = string.Join(GroupOperation,
                    filterGroupList.Where(x => x.FilterOperation != FilterOperation.IsEqualTo).Select(expressionFunction));

                var filterGroupMatchWholeVal = filterGroupList.Where(x => x.FilterOperation == FilterOperation.IsEqualTo).ToList();
                if (filterGroupMatchWholeVal.Any())
                {
                    // Grouped filters
                    if (string.IsNullOrWhiteSpace(expression))
                    {
                        // With no other conditions, the equality matches are simply ORed together.
                        expression = string.Join(" OR ", filterGroupList.Where(x=> x.FilterOperation == FilterOperation.IsEqualTo).Select(expressionFunction));
                    }
                    else
                    {
                        expression = string.Join(" OR ", new[] { $"({expression})" }.Concat(filterGroupMatchWholeVal.Select(expressionFunction)));
                    }
                }
                else if (filterGroupList.All(x => x.FilterOperation == FilterOperation.IsNotEqualTo))
                {
                    // Reached only when every filter in the group is IsNotEqualTo.
                    expression = ExpressionWithNulls(expressionFunction, expression, filterGroupList, true);
                }

                return expression;
            }

            // Example: Name equals X, equals Y and not-equals Z give "(X OR Y) AND Z". The
            // negative filters are ANDed so that each exclusion applies.
            var filterGroupNotEquals = filterGroupList.Where(x => x.FilterOperation == FilterOperation.IsNotEqualTo || x.FilterOperation == FilterOperation.DoesNotContain).ToList();
            var filterGroupNonNotEquals = filterGroupList.Where(x => x.FilterOperation != FilterOperation.IsNotEqualTo && x.FilterOperation != FilterOperation.DoesNotContain).ToList();
            var expressionOrs = string.Join(" OR ", filterGroupNonNotEquals.Select(expressionFunction));

            if (!string.IsNullOrWhiteSpace(expressionOrs))
            {
                if (!filterGroupNotEquals.Any())
                {
                    return expressionOrs;
                }

                return string.Join(GroupOperation,
                    new[] { $"({expressionOrs})" }.Concat(filterGroupNotEquals.Select(expressionFunction)));
            }

            // No positive filters remain, so only the ANDed exclusions are left, with a possible
            // blank clause from ExpressionWithNulls.
            var expression2 = string.Join(GroupOperation, filterGroupNotEquals.Select(expressionFunction));
            return ExpressionWithNulls(expressionFunction, expression2, filterGroupList, false);
        }

        private string ExpressionWithNulls(Func<TakeoffFilter, string> expressionFunction, string expression, List<TakeoffFilter> fg, bool isQuantity)
        {
            // Looks for a numeric filter in the group whose Value is the literal "(blank)" and
            // whose operation is not IsNotEqualTo. With no match, the expression is returned
            // unchanged.
            var notEqualsNumeric = fg.FirstOrDefault(f =>
                f.IsNumeric && f.FilterOperation != FilterOperation.IsNotEqualTo && f.Value == "(blank)");

            if (notEqualsNumeric != null)
            {
                // Builds a new equals-"(blank)" filter on the same property. isQuantity is passed
                // through to the constructor's first two flags.
                var blankFilter = new TakeoffFilter(
                    new FilterRule { Operator = "equals", Property = notEqualsNumeric.PropertyName, Value = "(blank)" }, _assemblyCodeColumns, isQuantity, isQuantity,
                    false, false);
                // The earlier expression is parenthesized only when the group has several filters,
                // so that its ANDs bind before the OR.
                expression = string.Join(" OR ", new[] { fg.Count > 1 ? $"({expression})" : expression, expressionFunction(blankFilter) });
                return expression;
            }

            return expression;
        }
    }
}
