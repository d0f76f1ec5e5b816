/*
 * Extension methods on Operator. One maps each of the eight supported operators to a camelCase
 * filter expression name, and the other returns its logical negation. Any other operator value
 * throws ArgumentOutOfRangeException in both methods.
 */
using System;

namespace Assemble.Domain.BusinessObjects
{
    public static class OperatorExtensions
    {
        public static string ToFilterExpressionOperator(this Operator @operator)
        {
            switch (@operator)
            {
                case Operator.Equals:
                    return "equals";
                case Operator.NotEquals:
                    return "notEquals";
                case Operator.Like:
                    return "like";
                case Operator.NotLike:
                    return "notLike";
                case Operator.LessThan:
                    return "lessThan";
                case Operator.LessThanOrEqualTo:
                    // The "To" suffix is dropped here, as it is for GreaterThanOrEqualTo below.
                    return "lessThanOrEqual";
                case Operator.GreaterThan:
                    return "greaterThan";
                case Operator.GreaterThanOrEqualTo:
                    return "greaterThanOrEqual";
                default:
                    throw new ArgumentOutOfRangeException(nameof(@operator));
            }
        }

        /// <summary>
        /// Returns the complement, not the mirror: LessThan becomes GreaterThanOrEqualTo, because
        /// "not less than" includes equality. Negating twice gives back the original operator for
        /// all eight cases.
        /// </summary>
        public static Operator Negate(this Operator @operator)
        {
            switch (@operator)
            {
                case Operator.Equals:
                    return Operator.NotEquals;
                case Operator.NotEquals:
                    return Operator.Equals;
                case Operator.Like:
                    return Operator.NotLike;
                case Operator.NotLike:
                    return Operator.Like;
                case Operator.LessThan:
                    return Operator.GreaterThanOrEqualTo;
                case Operator.LessThanOrEqualTo:
                    return Operator.GreaterThan;
                case Operator.GreaterThan:
                    return Operator.LessThanOrEqualTo;
                case Operator.GreaterThanOrEqualTo:
                    return Operator.LessThan;
                default:
                    throw new ArgumentOutOfRangeException(nameof(@operator));
            }
        }
    }
}
