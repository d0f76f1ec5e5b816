/*
 * Classifies how two single-value conditions relate as sets of matching values, and decides
 * whether an incoming condition falls within a rule. GetRelationship tests equality first, then
 * asks IsFullyContained whether the second condition's values all lie inside the first's, then
 * asks IsPartiallyContained whether they overlap, and returns the first relationship found.
 * IsInRange reuses the same two private checks against the conditions of a rule. Range operators
 * compare DoubleValue, while Equals and Like fall back to string or substring tests on Value.
 */
using System;
using System.Linq;
using Assemble.Domain.BusinessObjects.Sets;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;

namespace Assemble.Domain.BusinessObjects
{
    public static class RuleRelationshipExtensions
    {
        /// <summary>
        /// Shared static logger, written to only by the default branches of the two containment
        /// checks when the first condition's operator has no case.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        public static SetRelationship GetRelationship(this Condition first, Condition second)
        {
            // Identical conditions count as full containment without consulting the operator
            // tables.
            if (first.Equals(second))
            {
                return SetRelationship.FullyContains;
            }

            // Where second has to be inside of first
            if (first.IsFullyContained(second))
            {
                return SetRelationship.FullyContains;
            }

            // Where first has to be partially within second
            if (first.IsPartiallyContained(second))
            {
                // Partial overlap is tested only after full containment fails, because many fully
                // contained pairs, such as > 5 with > 7, would also pass the overlap test.
                return SetRelationship.PartiallyContains;
            }

            return SetRelationship.NotContaining;
        }

        /// <summary>
        /// Answers whether every value matching second also matches first, using a table keyed on
        /// first's operator and then on second's. Pairs with no matching case return false.
        /// </summary>
        private static bool IsFullyContained(this Condition first, Condition second)
        {
            switch (first.Operator)
            {
                case Operator.Equals:
                {
                    // Numbers are compared only when neither DoubleValue is NaN, and the raw
                    // values are compared as strings otherwise. For Like, first's text must
                    // contain second's text.
                    return second.Operator switch
                    {
                        Operator.Equals => !double.IsNaN(first.DoubleValue) && !double.IsNaN(second.DoubleValue)
                            ? first.DoubleValue == second.DoubleValue
                            : Convert.ToString(first.Value).Equals(Convert.ToString(second.Value)),
                        Operator.Like => Convert.ToString(first.Value).Contains(Convert.ToString(second.Value)),
                        _ => false
                    };
                }
                case Operator.Like:
                {
                    return second.Operator switch
                    {
                        Operator.Like => Convert.ToString(first.Value).Contains(Convert.ToString(second.Value)),
                        _ => false
                    };
                }
                // In the numeric branches below, any comparison involving a NaN DoubleValue is
                // false, so such pairs come out as not contained.
                case Operator.GreaterThan:
                {
                    switch (second.Operator)
                    {
                        case Operator.GreaterThan:
                            // Same direction, and first's bound is lower or equal: > 5 against > 7
                            // gives 5 <= 7, which is true.
                            return first.DoubleValue <= second.DoubleValue;
                        case Operator.Equals:
                        case Operator.GreaterThanOrEqualTo:
                            // A point or inclusive edge sitting on the bound falls outside >, so
                            // the comparison must be strictly less: > 5 against = 6 is true, but
                            // against = 5 or >= 5 it is false.
                            return first.DoubleValue < second.DoubleValue;
                        default:
                            return false;
                    }
                }
                case Operator.GreaterThanOrEqualTo:
                {
                    return second.Operator switch
                    {
                        Operator.GreaterThan or Operator.Equals => first.DoubleValue <= second.DoubleValue,
                        Operator.GreaterThanOrEqualTo => first.DoubleValue < second.DoubleValue,
                        _ => false
                    };
                }
                case Operator.LessThan:
                {
                    switch (second.Operator)
                    {
                        case Operator.LessThan:
                            // Mirror of the > case: < 10 against < 7 gives 10 >= 7, which is true.
                            return first.DoubleValue >= second.DoubleValue;
                        case Operator.Equals:
                        case Operator.LessThanOrEqualTo:
                            return first.DoubleValue > second.DoubleValue;
                        default:
                            return false;
                    }
                }
                case Operator.LessThanOrEqualTo:
                {
                    return second.Operator switch
                    {
                        Operator.LessThan or Operator.Equals => first.DoubleValue >= second.DoubleValue,
                        Operator.LessThanOrEqualTo => first.DoubleValue > second.DoubleValue,
                        _ => false
                    };
                }
                default:
                    Logger.LogWarning("Unhandled operators: {0} & {1}", first, second);
                    return false;
            }
        }

        /// <summary>
        /// Answers whether the two conditions can share at least one value, again keyed on first's
        /// operator. For Equals, first's single value must satisfy second's range: = 8 against &gt;
        /// 5 gives 8 &gt; 5, which is true, and against &lt; 5 it is false.
        /// </summary>
        private static bool IsPartiallyContained(this Condition first, Condition second)
        {
            switch (first.Operator)
            {
                case Operator.Equals:
                {
                    return second.Operator switch
                    {
                        Operator.GreaterThan => first.DoubleValue > second.DoubleValue,
                        Operator.GreaterThanOrEqualTo => first.DoubleValue >= second.DoubleValue,
                        Operator.LessThan => first.DoubleValue < second.DoubleValue,
                        Operator.LessThanOrEqualTo => first.DoubleValue <= second.DoubleValue,
                        Operator.Like => Convert.ToString(second.Value).Contains(Convert.ToString(first.Value)),
                        _ => false
                    };
                }
                case Operator.Like:
                {
                    switch (second.Operator)
                    {
                        // Order of first/second will be backwards in these two cases
                        case Operator.Equals:
                        case Operator.Like:
                            return Convert.ToString(second.Value).Contains(Convert.ToString(first.Value));
                        default:
                            return false;
                    }
                }
                // For the four range operators a second condition open in the same direction always
                // overlaps; otherwise only the two DoubleValue numbers are compared. For example,
                // first > 5 against a second = 8 or < 8 gives 5 < 8, which is true.
                case Operator.GreaterThan:
                    return second.Operator is Operator.GreaterThan or Operator.GreaterThanOrEqualTo || first.DoubleValue < second.DoubleValue;
                case Operator.GreaterThanOrEqualTo:
                    return second.Operator is Operator.GreaterThan or Operator.GreaterThanOrEqualTo || first.DoubleValue <= second.DoubleValue;
                case Operator.LessThan:
                    return second.Operator is Operator.LessThan or Operator.LessThanOrEqualTo || first.DoubleValue > second.DoubleValue;
                case Operator.LessThanOrEqualTo:
                    return second.Operator is Operator.LessThan or Operator.LessThanOrEqualTo || first.DoubleValue >= second.DoubleValue;
                default:
                    Logger.LogWarning("Unhandled operators: {0} & {1}", first, second);
                    return false;
            }
        }


        /// <summary>
        /// True when the rule holds a condition equal to incoming, or when every rule condition
        /// lies inside incoming or overlaps it. Incoming is passed as first, so containment is
        /// judged from its side. Because LINQ All is true for an empty sequence, a rule with no
        /// conditions always puts incoming in range.
        /// </summary>
        public static bool IsInRange(this Condition incoming, BaseConstraint rule)
        {
            return rule.Conditions.Any(condition => condition.Equals(incoming)) || 
                   rule.Conditions.All(condition => incoming.IsFullyContained(condition) || incoming.IsPartiallyContained(condition));
        }
    }
}
