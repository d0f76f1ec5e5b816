namespace Assemble.Data.SqlBuilder.Condition
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines the <see cref="ConditionBase" />.
    /// </summary>
    public abstract class ConditionBase : IEquatable<ConditionBase>
    {
        /// <summary>
        /// The BuildCondition.
        /// </summary>
        /// <param name="builder">The builder<see cref="ConditionBuilder"/>.</param>
        /// <param name="context">The context<see cref="IContext"/>.</param>
        /// <param name="precedence">The precedence<see cref="int"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public abstract string BuildCondition(ConditionBuilder builder, IContext context, out int precedence);

        /// <summary>
        /// The CollectColumnNames.
        /// </summary>
        /// <param name="columns">The columns<see cref="ISet{string}"/>.</param>
        public abstract void CollectColumnNames(ISet<string> columns);

        /// <summary>
        /// The Equals.
        /// </summary>
        /// <param name="other">The other<see cref="ConditionBase"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public abstract bool Equals(ConditionBase other);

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
            // Rotates the 32 bits by 16, so the two halves trade places: 0x12345678 becomes
            // 0x56781234. The >>> shift is logical, so a negative input's sign bit is not spread
            // over the top half: 0xFFFF0000 becomes 0x0000FFFF, where >> would give 0xFFFFFFFF.
            uint unsigned32 = (uint)(value << 16 | value >>> 16);
            // The bits pass through unchanged, so a result with the top bit set comes back as a
            // negative int.
            return (int)unsigned32;
        }
    }
}
