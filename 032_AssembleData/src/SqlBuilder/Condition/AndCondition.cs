using System;

namespace Assemble.Data.SqlBuilder.Condition
{
    /// <summary>
    /// Represents a logical and operator in a <c>WHERE</c> clause. And conditions are compiled to <c>AND</c> by the <see cref="ConditionBuilder"/>.
    /// </summary>
    /// <remarks>
    /// <para>Instances of this class are immutable.</para>
    /// </remarks>
    public sealed class AndCondition : BinaryConditionCombinationBase, IEquatable<AndCondition>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AndCondition"/> class with the specified <paramref name="left"/> and <paramref name="right"/> conditions.
        /// </summary>
        /// <param name="left">The left subcondition.</param>
        /// <param name="right">The right subcondition.</param>
        public AndCondition(ConditionBase left, ConditionBase right)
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

            // Passing this with its concrete type selects the builder's overload for AND
            // conditions. That overload is where the dialect decides the SQL and its precedence.
            return builder.BuildCondition(this, context, out precedence);
        }

        /// <summary>
        /// Determines whether this condition is equivalent to another condition. <see cref="AndCondition"/> instances are equivalent if they compile to the same SQL condition with the same data parameters.
        /// </summary>
        /// <param name="other">The other <see cref="ConditionBase"/> instance.</param>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(ConditionBase other)
        {
            // Any other condition type casts to null and compares unequal, even if it combines the
            // same operands.
            return Equals(other as AndCondition);
        }

        /// <summary>
        /// Determines whether this condition is equivalent to another condition. <see cref="AndCondition"/> instances are equivalent if they compile to the same SQL condition with the same data parameters.
        /// </summary>
        /// <param name="other">The other <see cref="AndCondition"/> instance.</param>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        public bool Equals(AndCondition other)
        {
            // Operand order counts: a AND b is not equal to b AND a, although both select the same
            // rows.
            return other != null
                && Left.Equals(other.Left)
                && Right.Equals(other.Right);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another object. <see cref="AndCondition"/> instances are equivalent if they are also <see cref="AndCondition"/> instances and compile to the same SQL condition with the same data parameters.
        /// </summary>
        /// <param name="obj">The other <see cref="object"/>.</param>
        /// <returns><c>true</c> if the other object is an equivalent <see cref="AndCondition"/> instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as AndCondition);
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
            return unchecked(-225287570
                ^ Left.GetHashCode()
                ^ SwapWords(Right.GetHashCode()));
        }
    }
}
