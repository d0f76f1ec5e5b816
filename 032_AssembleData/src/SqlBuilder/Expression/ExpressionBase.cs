namespace Assemble.Data.SqlBuilder.Expression
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines the <see cref="ExpressionBase" />.
    /// </summary>
    public abstract class ExpressionBase : IEquatable<ExpressionBase>
    {
        /// <summary>
        /// The BuildExpressionFragment.
        /// </summary>
        /// <param name="builder">The builder<see cref="FragmentBuilder"/>.</param>
        /// <param name="getTableAlias">The getTableAlias<see cref="Func{string, string}"/>.</param>
        /// <param name="existingParameterNames">The existingParameterNames<see cref="ISet{string}"/>.</param>
        /// <param name="expressionToParameterMap">The expressionToParameterMap<see cref="IDictionary{ExpressionBase, string}"/>.</param>
        /// <param name="precedence">The precedence<see cref="int"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public abstract string BuildExpressionFragment(
            FragmentBuilder builder,
            Func<string, string> getTableAlias,
            ISet<string> existingParameterNames,
            IDictionary<ExpressionBase, string> expressionToParameterMap,
            out int precedence);

        /// <summary>
        /// The GetDataParameterValue.
        /// </summary>
        /// <returns>The <see cref="object"/>.</returns>
        public abstract object GetDataParameterValue();

        /// <summary>
        /// The CollectColumnNames.
        /// </summary>
        /// <param name="columns">The columns<see cref="ISet{string}"/>.</param>
        public abstract void CollectColumnNames(ISet<string> columns);

        /// <summary>
        /// The Equals.
        /// </summary>
        /// <param name="other">The other<see cref="ExpressionBase"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public abstract bool Equals(ExpressionBase other);

        /// <summary>
        /// Swaps the high and low words of the supplied value.
        /// This is to make the general case faster in hash functions.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        protected static int SwapWords(int value)
        {
            // Same rotation as ConditionBase.SwapWords: the halves trade places, so 0x12345678
            // becomes 0x56781234, and no bits are lost. The logical >>> keeps a negative input's
            // sign bit from filling the upper half, so 0xFFFF0000 becomes 0x0000FFFF. The two
            // copies should be changed together so that both hierarchies transform values in the
            // same way.
            uint unsigned32 = (uint)(value << 16 | value >>> 16);
            return (int)unsigned32;
        }
    }
}
