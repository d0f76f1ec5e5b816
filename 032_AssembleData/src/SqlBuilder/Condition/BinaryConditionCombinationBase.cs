namespace Assemble.Data.SqlBuilder.Condition
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines the <see cref="BinaryConditionCombinationBase" />.
    /// </summary>
    public abstract class BinaryConditionCombinationBase : ConditionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryConditionCombinationBase"/> class.
        /// </summary>
        /// <param name="left">The left<see cref="ConditionBase"/>.</param>
        /// <param name="right">The right<see cref="ConditionBase"/>.</param>
        public BinaryConditionCombinationBase(ConditionBase left, ConditionBase right)
        {
            // Both operands are required, so a missing one fails here rather than later inside
            // BuildCondition or CollectColumnNames.
            Left = left ?? throw new ArgumentNullException(nameof(left));
            Right = right ?? throw new ArgumentNullException(nameof(right));
        }

        /// <summary>
        /// Gets the Left.
        /// </summary>
        public ConditionBase Left { get; }

        /// <summary>
        /// Gets the Right.
        /// </summary>
        public ConditionBase Right { get; }
        
        /// <summary>
        /// The CollectColumnNames.
        /// </summary>
        /// <param name="columns">The columns<see cref="ISet{string}"/>.</param>
        public override void CollectColumnNames(ISet<string> columns)
        {
            // Left is visited before Right into one shared set, so a column named on both sides is
            // recorded once.
            Left.CollectColumnNames(columns);
            Right.CollectColumnNames(columns);
        }
    }
}
