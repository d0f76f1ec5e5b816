/*
 * Builds a SQL-style WHERE clause from a list of include and exclude rules, each with a property,
 * value conditions and nested constraints, checked against a column catalog. The four public
 * clause properties each build one variant on first use and cache it; the variants differ in which
 * expression text is taken from each filter and in whether instance-set (GUID reference)
 * conditions are kept. GetWhereClause splits the rules into four groups by their exclusion flag
 * and all-models scope, keeps those that pass ValidRule, and renders each one with
 * GetWhereFragmentForRule before combining the groups. Each rule fragment gets its condition text
 * from GetConditionsFragment, which turns conditions into filter expression generators via
 * GetFilterRulesForConditions and the optional converter. ValidRule prunes empty constraints from
 * the shared Rule objects in place, so later calls see the pruned lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Assemble.Common.Extensions;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities.Takeoff;

public class RulesWhereClauseGenerator : IWhereClauseGenerator
{
    /// <summary>
    /// Only the list is copied; the Rule objects are shared with the caller and can be changed by
    /// ValidRule.
    /// </summary>
    private readonly List<Rule> _rules;
    private readonly IModelVersionColumnCatalog _columnCatalog;
    /// <summary>
    /// Optional rewrite step for the generated filter rules; a null converter is skipped in
    /// GetFilterRulesForConditions.
    /// </summary>
    private readonly Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> _converter;
    /// <summary>
    /// Caches for the four clause variants; null means not built yet, and an empty result is cached
    /// too, because string.Empty is not null.
    /// </summary>
    private string _whereClause;
    private string _whereClauseWithAlias;
    private string _whereClauseWithPrefix;
    private string _whereClauseWithPrefixExcludeInstanceSet;
    private HashSet<string> _columnNames;

    public RulesWhereClauseGenerator(IEnumerable<Rule> rules, IModelVersionColumnCatalog columnCatalog, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> converter)
    {
        _rules = rules.ToList();
        // The catalog's Original is stored, and every column lookup in this class goes against it
        // rather than the passed instance.
        _columnCatalog = columnCatalog.Original;
        _converter = converter;
    }

    /// <summary>
    /// Output shape: "( ", then "(" plus the rule's conditions when its column exists, then one "("
    /// per emitted constraint, then every opened parenthesis closed at the end. Example for an
    /// included rule A with one included constraint B: "( (condA AND (condB)))". An empty return
    /// means the rule is dropped by the caller.
    /// </summary>
    private string GetWhereFragmentForRule(Rule rule, Func<IGenerateFilterExpression, string> expressionFunction, bool includeInstanceSetRule = true)
    {
        //only builds ANDed and ORed constraints, treats exclusion flag as "not" to all
        string ruleConstraintsFragment;

        var ruleIsGlobalModelRule = rule.IsAllModels();
        var ruleHasProperty = DoesPropertyExist(rule.Property);

        // If this is a global rule, but the property is not found in the column catalog
        // and this is not an exclude rule, then the rule is useless
        if(ruleIsGlobalModelRule && !ruleHasProperty && !rule.IsExcluded)
        {
            // if the conditions are for blank, then add a bunch of 0=1 if no conditions match, add a bunch of 1=1,
            bool hasBlanks = rule.Conditions.Any(cond => cond.Value == "(blank)");
            if(!hasBlanks)
            {
                // An all-models include rule whose column is not in the catalog matches everything
                // when it has a "(blank)" condition and nothing otherwise.
                return "(1 = 0)";
            }
            else
            {
                return "(1 = 1)";
            }
        }

        var ruleFragment = new StringBuilder("( ");
        if (ruleHasProperty)
        {
            // Excluded rules get negated operators in GetFilterRulesForConditions, so joining with
            // AND turns "not a or b" into "not a and not b".
            var stringJoiner = rule.IsExcluded ? " AND " : " OR ";
            var ruleConditionsFragment = GetConditionsFragment(rule, expressionFunction, stringJoiner, includeInstanceSetRule);
            if (string.IsNullOrWhiteSpace(ruleConditionsFragment))
            {
                // No usable condition text means the whole rule, constraints included, is dropped.
                return "";
            }

            ruleFragment.AppendFormat("({0}", ruleConditionsFragment);
        }

        // Tracks the exclusion flag of the last emitted term; the four checks below reduce to AND
        // after an included term and OR after an excluded one. Example: included rule, excluded
        // constraint gives AND; a following constraint then gets OR.
        var ruleExcluded = rule.IsExcluded;
        if (rule.Constraints != null && rule.Constraints.Count > 0)
        {
            // Counts the constraint parentheses opened so far, so they can all be closed after the
            // loop.
            var close = 0; 
            for (var i = 0; i < rule.Constraints.Count; i++)
            {
                var cons = rule.Constraints[i];
                var consHasProperty = DoesPropertyExist(cons.Property);
                var constraintsJoiner = " OR ";
                var constraintsFragment = "";
                if (!ruleExcluded && !cons.IsExcluded)
                {
                    // +A -B +C
                    constraintsJoiner = " AND ";
                }

                if (!ruleExcluded && cons.IsExcluded)
                {
                    // A - B A + C
                    constraintsJoiner = " AND ";
                }

                if (ruleExcluded && cons.IsExcluded)
                {
                    // -A B - C
                    constraintsJoiner = " OR "; 
                }

                if (ruleExcluded && !cons.IsExcluded)
                {
                    // -A B +C
                    constraintsJoiner = " OR ";
                }

                if (consHasProperty)
                {
                    // Included constraint values are ORed and excluded ones ANDed, matching their
                    // negated operators.
                    var consConditionsFragment = GetConditionsFragment(cons, expressionFunction, !cons.IsExcluded ? " OR " : " AND ", includeInstanceSetRule);
                    if (string.IsNullOrWhiteSpace(consConditionsFragment))
                        continue;
                    constraintsFragment = string.Format("({0}", consConditionsFragment);
                    ruleExcluded = cons.IsExcluded;
                    // With no rule property and no earlier constraint there is no left operand yet,
                    // so the joiner is left out to avoid a leading AND/OR.
                    if(ruleHasProperty || close > 0) ruleFragment.Append(constraintsJoiner);
                    ruleFragment.Append(constraintsFragment);

                    close++;
                }
                else
                {
                    // Constraint with no catalog column on an excluded all-models rule, both
                    // excluded and no "(blank)" value: it contributes an always-false term and
                    // skips the branches below.
                    if (cons.IsExcluded && rule.IsExcluded)
                    {
                        bool hasBlanks = cons.Conditions.Any(cond => cond.Value == "(blank)");
                        // if the conditions are for blank, then add a bunch of 0=1 if no conditions match, add a bunch of 1=1,
                        if(!hasBlanks && ruleIsGlobalModelRule)
                        {
                            constraintsFragment = "(1 = 0";
                            ruleExcluded = cons.IsExcluded;
                            ruleFragment.Append(constraintsJoiner);
                            ruleFragment.Append(constraintsFragment);
                            close++;
                            continue;
                        }
                    }

                    // A + B - C with A - B + C
                    if ((cons.IsExcluded && rule.IsExcluded) || (!cons.IsExcluded && !rule.IsExcluded))
                    {
                        bool hasBlanks = cons.Conditions.Any(cond => cond.Value == "(blank)");
                        // if the conditions are for blank, then add a bunch of 0=1 if no conditions match, add a bunch of 1=1,
                        constraintsFragment = hasBlanks ? "(1 = 1" : "(1 = 0";
                        ruleExcluded = cons.IsExcluded;
                        ruleFragment.Append(constraintsJoiner);
                        ruleFragment.Append(constraintsFragment);
                        close++;
                    }
                    else
                    {
                        // Mixed polarity is emitted only for a "(blank)" value: an excluded
                        // constraint under an included rule gives false, the reverse gives true.
                        // Otherwise nothing is appended and the joiner state is kept.
                        bool hasBlanks = cons.Conditions.Any(cond => cond.Value == "(blank)");
                        // if the conditions are for blank, then add a bunch of 0=1 if no conditions match, add a bunch of 1=1,
                        if (hasBlanks)
                        {
                            constraintsFragment = cons.IsExcluded && !rule.IsExcluded ? "(1 = 0" : "(1 = 1";
                            ruleExcluded = cons.IsExcluded;
                            ruleFragment.Append(constraintsJoiner);
                            ruleFragment.Append(constraintsFragment);
                            close++;
                        }
                    }
                }
            }

            // close each constraint parenthesis
            ruleFragment.Append(')', close);
        }
        else if(ruleIsGlobalModelRule && !ruleHasProperty) 
        {
            // Only excluded all-models rules without a column reach here, since included ones
            // returned earlier, so the blank test is inverted relative to that early return.
            bool hasBlanks = rule.Conditions.Any(cond => cond.Value == "(blank)");
            // if the conditions are for blank, then add a bunch of 0=1 if no conditions match, add a bunch of 1=1,
            ruleFragment.Append(hasBlanks ? "1 = 0" : "1 = 1");
        }

        // close rule parenthesis
        ruleFragment.Append(')', ruleHasProperty ? 2 : 1);

        return ruleFragment.ToString();
    }

    /// <summary>
    /// Returns null when no filter expression is produced. Equality filters and the other filters
    /// are grouped in order of first appearance. Example for an included rule: "= a", "= b", "&gt;
    /// 5", "&lt; 10" gives "(e1 OR e2 OR e3 AND e4)", where AND binds tighter so the range stays
    /// together.
    /// </summary>
    private string GetConditionsFragment(BaseConstraint rule, Func<IGenerateFilterExpression, string> expressionFunction,
        string conditionJoin, bool includeInstanceSetRule = true)
    {
        var filterRules = GetFilterRulesForConditions(rule, includeInstanceSetRule).ToList();
        if (filterRules.Any())
        {
            var ruleConditionGroupStrings = new List<string>();
            // Equality conditions are joined with the caller's joiner; range or other non-equality
            // conditions are ANDed so bounds like > 5 and < 10 combine into one range, and ORed
            // (parenthesized) when the operators are negated for an exclusion.
            foreach (var conditionGroup in filterRules.GroupBy(x => x.HasEqualityOperation))
            {
                if (conditionGroup.Key)
                    ruleConditionGroupStrings.Add(
                        conditionGroup.Select(f => string.Format("{0}", expressionFunction(f)))
                            .StringJoin(conditionJoin)
                    );
                else
                {
                    var bounds = conditionGroup.Select(f => string.Format("{0}", expressionFunction(f))).StringJoin(rule.IsExcluded ? " OR " : " AND ");
                    ruleConditionGroupStrings.Add(rule.IsExcluded ? bounds.Parenthesize() : bounds);
                }
            }
            var ruleConditionsString = ruleConditionGroupStrings.StringJoin(conditionJoin);

            // Only a single filter is left unwrapped.
            return filterRules.Count > 1 ? ruleConditionsString.Parenthesize() : ruleConditionsString;
        }

        return null;
    }

    /// <summary>
    /// Non-GUID conditions become FilterRules on the constraint's property, with operators negated
    /// for excluded constraints. The sequence is lazy until the loop below, so the converter
    /// receives it unevaluated.
    /// </summary>
    private IEnumerable<IGenerateFilterExpression> GetFilterRulesForConditions(BaseConstraint rule, bool includeInstanceSetRule = true)
    {
        // Conditions but not ModelGuid conditions
        var filterRules = rule.Conditions.Where(c => !c.IsGuidReference()).Select(c =>
        {
            var f = new FilterRule
            {
                Property = rule.Property,
                Operator = (rule.IsExcluded
                    ? c.Operator.Negate()
                    : c.Operator)
                    .ToFilterExpressionOperator(),
                Value = c.Value != null ? c.Value.ToString() : null
            };
            return f;
        });
        
        if(_converter != null) 
        {
            filterRules = _converter(filterRules, _columnCatalog);
        }

        // A property missing from the metadata dictionary counts as not a quantity.
        var dict = _columnCatalog.MetadataDictionary.TryGetValue(rule.Property, out PropertyMetadata metadata);
        var isQuantity = dict && metadata.IsQuantity;
        var filterExpressions = new List<IGenerateFilterExpression>();
        foreach (var fr in filterRules)
        {
            // Each filter's own Property is tested, so a property set by the converter decides
            // which generator is used.
            if(fr.Property is "SourceId") 
            {
                filterExpressions.Add(new SourceIdFilterExpressionGenerator(_columnCatalog, fr));
            }
            else 
            {
                // Quantity columns are treated as numeric, and the last flag is true only for
                // excluded numeric constraints.
                filterExpressions.Add(new TakeoffFilter(fr, _columnCatalog.AssemblyCodeCustomColumns, rule.IsNumeric || isQuantity, isQuantity, rule.IsDateTime, rule.IsExcluded && rule.IsNumeric));
            }
        }

        // GUID-reference conditions become instance filters appended after the value filters, and
        // only when requested.
        if (includeInstanceSetRule)
        {
            filterExpressions.AddRange(rule.Conditions.Where(c => c.IsGuidReference())
                .Select(g => new InstanceFilterExpression(g.Value as string, rule.IsExcluded, _columnCatalog.IsMergedModel)));
        }

        return filterExpressions;
    }

    /// <summary>
    /// These four filters split the rules by exclusion flag and all-models scope, so each rule
    /// falls in exactly one group.
    /// </summary>
    private IEnumerable<Rule> GetExclusiveModelSpecificRules()
    {
        return _rules.Where(rule => rule.IsExcluded && !rule.IsAllModels());
    }

    private IEnumerable<Rule> GetInclusiveAllRules()
    {
        return _rules.Where(rule => !rule.IsExcluded && rule.IsAllModels());
    }

    private IEnumerable<Rule> GetInclusiveModelRules()
    {
        return _rules.Where(rule => !rule.IsExcluded && !rule.IsAllModels());
    }

    private IEnumerable<Rule> GetExclusiveAllModelRules()
    {
        return _rules.Where(rule => rule.IsExcluded && rule.IsAllModels());
    }

    /// <summary>
    /// Built on first read and reused afterwards; the formatter picks which expression text each
    /// filter contributes.
    /// </summary>
    public string WhereClause => _whereClause ?? (_whereClause = GetWhereClause(f => f.FilterExpression));

    public string WhereClauseWithAlias => _whereClauseWithAlias ?? (_whereClauseWithAlias = GetWhereClause(f => f.FilterExpressionWithAlias));

    public string WhereClauseWithPrefix => _whereClauseWithPrefix ?? (_whereClauseWithPrefix = GetWhereClause(f => f.FilterExpressionWithPrefixes));

    /// <summary>
    /// The only variant that passes includeInstanceSetRule false, and it does so only for
    /// model-specific rules; the all-models groups in GetWhereClause still keep instance
    /// conditions.
    /// </summary>
    public string WhereClauseWithPrefixExcludeInstanceSet => _whereClauseWithPrefixExcludeInstanceSet ??
                                                          (_whereClauseWithPrefixExcludeInstanceSet =
                                                              GetWhereClause(f => f.FilterExpressionWithPrefixes, includeInstanceSetRule: false));

    /// <summary>
    /// Exclude fragments within a group are ANDed and include fragments ORed. All-models includes
    /// and global excludes form excludeFragment; model includes and model excludes form
    /// includeFragment.
    /// </summary>
    private string GetWhereClause(Func<IGenerateFilterExpression, string> expressionFunction, bool includeInstanceSetRule = true)
    {
        var gloablExcludeRulesFragment = GetExclusiveAllModelRules()
            .Where(ValidRule)
            .Select(r => GetWhereFragmentForRule(r, expressionFunction))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .StringJoin(" AND ");

        var excludeRulesFragment = GetExclusiveModelSpecificRules()
            .Where(ValidRule)
            .Select(r => GetWhereFragmentForRule(r, expressionFunction, includeInstanceSetRule))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .StringJoin(" AND ");

        var includeRulesFragment = GetInclusiveModelRules()
            .Where(ValidRule)
            .Select(r => GetWhereFragmentForRule(r, expressionFunction, includeInstanceSetRule))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .StringJoin(" OR ");
        
        var allFragment = GetInclusiveAllRules()
            .Where(ValidRule)
            .Select(r => GetWhereFragmentForRule(r, expressionFunction))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .StringJoin(" OR ");

        var hasGlobalExclude = !string.IsNullOrWhiteSpace(gloablExcludeRulesFragment);
        var hasModelExclude = !string.IsNullOrWhiteSpace(excludeRulesFragment);
        var hasInclude = !string.IsNullOrWhiteSpace(includeRulesFragment);
        var hasAll = !string.IsNullOrWhiteSpace(allFragment);

        string returnClause;

        var excludeFragment = "";
        var includeFragment = "";

        if (hasAll || hasGlobalExclude)
        {
            if (hasAll && hasGlobalExclude)
                excludeFragment = "(" + allFragment + ") AND " + gloablExcludeRulesFragment;
            else
                excludeFragment = !hasAll ? gloablExcludeRulesFragment ?? "" : "(" + allFragment + ")";
        }

        if (hasModelExclude || hasInclude)
        {
            if (hasInclude && hasModelExclude)
                includeFragment = includeRulesFragment + ") AND (" + excludeRulesFragment;
            else
                includeFragment = !hasInclude ? excludeRulesFragment ?? "" : "(" + includeRulesFragment + ")";
        }

        if (string.IsNullOrWhiteSpace(excludeFragment) || string.IsNullOrWhiteSpace(includeFragment))
            returnClause = string.IsNullOrWhiteSpace(excludeFragment) ? includeFragment ?? "" : excludeFragment ?? "";
        else
        {
            if (hasAll && hasInclude)
            {
                returnClause = $"( {excludeFragment} OR {includeRulesFragment} )";
                if (hasModelExclude)
                    returnClause += " AND " + excludeRulesFragment;
            }
            else if (!hasInclude)
                returnClause = includeFragment + " AND " + excludeFragment;
            else
                returnClause = includeFragment ?? "";
        }


        // No group produced text, so the empty string is returned and cached.
        if (string.IsNullOrWhiteSpace(returnClause))
            return string.Empty;
                
        return returnClause.Parenthesize();
    }

    /// <summary>
    /// Collects every rule and constraint property, duplicates collapsed, whether or not the rule
    /// is valid or the column exists.
    /// </summary>
    public IEnumerable<string> ColumnNames => _columnNames ?? (_columnNames = GetColumnNames());

    private HashSet<string> GetColumnNames()
    {
        var properties = new HashSet<string>();
            
        foreach (var rule in _rules)
        {
            properties.Add(rule.Property);
            foreach(var cons in rule.Constraints)
            {
                properties.Add(cons.Property);
            }
        }

        return properties;
    }

    /// <summary>
    /// A property counts as present when it is a metadata key or the name of an assembly code
    /// custom column.
    /// </summary>
    private bool DoesPropertyExist(string property) =>
        _columnCatalog.MetadataDictionary.ContainsKey(property)
        || _columnCatalog.AssemblyCodeCustomColumns.Any(x => x.Name == property);

    /// <summary>
    /// A rule without conditions is always invalid. Rules that allow merging and have no TargetId
    /// pass without any column check. All other rules need their own column, and, after constraints
    /// with no conditions are removed in place, every remaining constraint column.
    /// </summary>
    private bool ValidRule(Rule rule)
    {
        if (!rule.Conditions.HasItems())
        {
            return false;
        }

        //for non-instance-set rules constrained by UI
        if (!rule.MergeDisabled && (!rule.TargetId.HasValue))
        {
            return true;
        }

        bool valid = false;

        var ruleHasProperty = DoesPropertyExist(rule.Property);

        // Once we have determined that we have a valid column, make sure we haven't removed all constraints
        if (ruleHasProperty)
        {
            rule.Constraints.RemoveAll(c => c.Conditions == null || c.Conditions.Count == 0);
            var constraintsValid = rule.Constraints.All(c => DoesPropertyExist(c.Property));

            // If all of the constraints have valid columns, the rule is valid
            if (constraintsValid)
                valid = true;
        }

        return valid;
    }
}
