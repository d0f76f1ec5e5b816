/*
 * Extension helpers for rules, constraints and conditions. They map operators to lowercase names
 * and their inverses, and turn negative operators into exclusion flags, recursing from a Rule into
 * its Constraints. They also check emptiness, read condition values as Guids, and strip SourceId
 * "all" rules from a rule set together with the model versions those rules target.
 */
using Assemble.Common.Extensions;
using Assemble.Domain.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.BusinessObjects;

public static class RuleExtensions
{

	static RuleExtensions()
	{
		// Only one direction of each pair is listed here; the loop below adds the reverse so
		// lookups work both ways.
		InverseOperators = new Dictionary<string, string>
		{
			{ "is", "isNot" },
			{ "isBlank", "isNotBlank" },
			{ "equals", "notEquals" },
			{ "like", "notLike" },
			{ "lessThan", "greatThanOrEqual" },
			{ "greaterThan", "lessThanOrEqualTo" },
		};

		// The reversed pairs are copied into a list first, because adding to the dictionary while
		// enumerating it would throw.
		var inverseOperatorsOpposite = InverseOperators.Select(kvp => new KeyValuePair<string, string>(kvp.Value, kvp.Key)).ToList();

		foreach (var kvp in inverseOperatorsOpposite)
		{
			InverseOperators.Add(kvp);
		}
	}

	private static readonly IDictionary<string, string> InverseOperators;

	private static string GetOperator(Operator currentOperator, bool isExcluded)
	{
		// Example: NotLike becomes "NotLike", then "notLike"; when excluded, the lookup returns
		// "like". A name missing from the dictionary makes the indexer throw KeyNotFoundException.
		var tempOp = currentOperator.ToString();
		//lower first letter
		var op = (tempOp[..1].ToLower() + tempOp[1..]);

		return !isExcluded ? op : InverseOperators[op];
	}

	private static string GetPropertyType(PropertyType type)
	{
		var propertyType = type.ToString();

		return propertyType.ToLower();
	}

	public static int GetNegativeOperatorCount(this BaseConstraint target)
	{
		// Only NotEquals and NotLike count as negative.
		return target.Conditions.Count(c => IsNegativeOperator(c.Operator));
	}

	public static bool HasNegativeOperators(this Rule rule)
	{
		// Sums the rule's own conditions and each constraint's conditions; a null or empty
		// Constraints list contributes zero.
		return rule.GetNegativeOperatorCount() +
			   (rule.Constraints.IsNullOrEmpty() ? 0 : rule.Constraints.Sum(c => c.GetNegativeOperatorCount()))
			   > 0;
	}

	private static bool IsNegativeOperator(Operator @operator)
	{
		return @operator is Operator.NotEquals or Operator.NotLike;
	}

	/// <summary>
	/// Inverses any property with a negative operator ('not' or '!').
	/// </summary>
	/// <param name="target"></param>
	/// <exception cref="InvalidOperationException"></exception>
	public static void InvertForNegativeOperators(this BaseConstraint target)
	{
		var negativeOperatorCount = target.GetNegativeOperatorCount();
		// Example: two conditions with one NotEquals gives a count of 1, which is not 2, so this
		// throws.
		if (negativeOperatorCount > 0 && negativeOperatorCount != target.Conditions.Count)
		{
			throw new InvalidOperationException($"Negative and positive operators cannot be combined in a single {target.GetType().Name}");
		}

		// because of the earlier check, it can only be one or the other
		if (negativeOperatorCount > 0)
		{
			//convert to inverse operator
			target.Conditions.ForEach(c => c.Operator = c.Operator == Operator.NotLike ? Operator.Like : Operator.Equals);

			// The flag is toggled, not set, so an already excluded constraint with negative
			// operators becomes included.
			target.IsExcluded = !target.IsExcluded;
		}

		// Each constraint is checked and inverted on its own, so a rule and its constraints may
		// end up with different exclusion states.
		if (target is Rule rule && rule.Constraints != null)
		{
			foreach (var constraint in rule.Constraints)
			{
				constraint.InvertForNegativeOperators();
			}
		}
	}

	public static bool HasConstraints(this Rule rule)
	{
		return !rule.Constraints.IsNullOrEmpty();
	}

	public static bool IsEmpty(this BaseConstraint constraint)
	{
		// All returns true when there are no conditions, so a constraint with no conditions counts
		// as empty.
		return constraint.Conditions.All(x => x.Value == null);
	}

	public static bool IsEmpty(this Rule rule)
	{
		return rule.Conditions.All(x => x.Value == null)
			   && rule.Constraints.All(c => c.IsEmpty());
	}

	public static Condition NegativeClone(this Condition condition)
	{
		return new Condition(condition.Operator.Negate(), condition.Value, condition.Precision);
	}

	public static void ToggleExclusion(this BaseConstraint constraint, bool toggle)
	{
		constraint.IsExcluded = toggle;
	}

	public static void ToggleExclusion(this Rule rule, bool toggle)
	{
		rule.IsExcluded = toggle;

		// Unlike the BaseConstraint overload, this pushes the same flag down to every constraint.
		foreach (var constraint in rule.Constraints)
			constraint.ToggleExclusion(toggle);
	}

	public static bool IsGuidReference(this Condition condition)
	{
		if (condition == null || condition.Value == null)
			return false;

		// Accepts either a stored Guid or any value whose string form parses as one.
		return condition.Value is Guid || Guid.TryParse(condition.Value.ToString(), out Guid _);
	}

	public static Guid AsGuid(this Condition condition)
	{
		if (condition == null || condition.Value == null)
			return Guid.Empty;

		// Guid.Empty stands for both missing and unparseable values; use IsGuidReference to tell
		// these apart from a real Guid.
		return condition.Value is Guid ? condition.Value : Guid.TryParse(condition.Value.ToString(), out Guid result) ? result : Guid.Empty;
	}

	public static bool IsAllModels(this Rule rule)
	{
		// A null or zero TargetId means no specific target, but only while merging is enabled.
		return !rule.MergeDisabled && (rule.TargetId == null || rule.TargetId == 0);
	}

	public static RuleSet RemoveAllSourceIdConditions(this RuleSet? ruleSet, List<ModelVersion> versions)
	{
		if (ruleSet != null)
		{
			// Collected from SourceId rules before removal; only they hide their target's versions.
			var rulesToHide = ruleSet.Rules.Where(rule => rule.Property == "SourceId" && rule.Conditions.Any(c => c.Value == "all")).ToList();

			var modelIdsToHide = rulesToHide.Select(rule => rule.TargetId).ToList();

			// Removal comes after the target IDs are collected, because those IDs are read from
			// the rules being removed.
			ruleSet.Rules.RemoveAll(rule => rule.Property == "SourceId" && rule.Conditions.Any(c => c.Value == "all"));

			// When ruleSet is null, versions stays unchanged and null is returned.
			versions.RemoveAll(version => modelIdsToHide.Contains(version.ModelId));
		}

		return ruleSet;
	}
}
