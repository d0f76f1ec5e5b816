using System;

namespace Assemble.Data.SqlBuilder.Condition
{
    /// <summary>
    /// Represents a "greater than" comparison of two expressions. Greater than comparisons are compiled to <c>&gt;</c> by the <see cref="ConditionBuilder"/>.
    /// </summary>
    /// <remarks>
    /// <para>Instances of this class are immutable.</para>
    /// </remarks>
    public sealed class GreaterThanCondition : BinaryExpressionComparisonBase, IEquatable<GreaterThanCondition>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GreaterThanCondition"/> class with the specified <paramref name="left"/> and <paramref name="right"/> expressions.
        /// </summary>
        /// <param name="left">The left expression.</param>
        /// <param name="right">The right expression.</param>
        public GreaterThanCondition(Expression.ExpressionBase left, Expression.ExpressionBase right)
            : base(left, right)
        {
        }

        /// <summary>
        /// Builds a SQL condition; this is a dialect hook point.
        /// </summary>
        /// <param name="context">The context provider, mapping property paths to columns.</param>
        /// <param name="builder">The <see cref="ConditionBuilder"/> used to build dialect-specific SQL.</param>
        /// <param name="precedence">The precedence of the generated SQL. Smaller values bind less tightly.</param>
        /// <returns>A SQL condition.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">Some aspect of the condition is unsupported for the current dialect.</exception>
        public override string BuildCondition(ConditionBuilder builder, IContext context, out int precedence)
        {
            // builder is required. context is passed on as given.
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));

            // Passing this with its concrete type selects the builder's overload for greater-than
            // comparisons. That overload is where the dialect decides the SQL and its precedence.
            return builder.BuildCondition(this, context, out precedence);
        }

        /// <summary>
        /// Determines whether this condition is equivalent to another condition. <see cref="GreaterThanCondition"/> instances are equivalent if they compile to the same SQL condition with the same data parameters.
        /// </summary>
        /// <param name="other">The other <see cref="ConditionBase"/> instance.</param>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(ConditionBase other)
        {
            // Any other condition type casts to null and compares unequal, including a
            // greater-or-equal condition on the same two expressions.
            return Equals(other as GreaterThanCondition);
        }

        /// <summary>
        /// Determines whether this condition is equivalent to another condition. <see cref="GreaterThanCondition"/> instances are equivalent if they compile to the same SQL condition with the same data parameters.
        /// </summary>
        /// <param name="other">The other <see cref="GreaterThanCondition"/> instance.</param>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        public bool Equals(GreaterThanCondition other)
        {
            // Operand order counts, and it has to here: a > b and b > a select different rows.
            return other != null
                && Left.Equals(other.Left)
                && Right.Equals(other.Right);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another object. <see cref="GreaterThanCondition"/> instances are equivalent if they are also <see cref="GreaterThanCondition"/> instances and compile to the same SQL condition with the same data parameters.
        /// </summary>
        /// <param name="obj">The other <see cref="object"/>.</param>
        /// <returns><c>true</c> if the other object is an equivalent <see cref="GreaterThanCondition"/> instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as GreaterThanCondition);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // Right's hash goes through SwapWords before the XOR while Left's does not, so the two
            // operand positions are not mixed in the same way. Only members compared by Equals
            // feed the hash, so equal instances hash alike.
            return unchecked(17578989
                ^ Left.GetHashCode()
                ^ SwapWords(Right.GetHashCode()));
        }
    }
}
