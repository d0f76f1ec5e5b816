namespace Assemble.Data.SqlBuilder.Condition
{
    using System;
    using System.Collections.Generic;
    using Assemble.Data.SqlBuilder.Expression;

    /// <summary>
    /// Defines the <see cref="BinaryExpressionComparisonBase" />.
    /// </summary>
    public abstract class BinaryExpressionComparisonBase : ConditionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryExpressionComparisonBase"/> class.
        /// </summary>
        /// <param name="left">The left<see cref="ExpressionBase"/>.</param>
        /// <param name="right">The right<see cref="ExpressionBase"/>.</param>
        public BinaryExpressionComparisonBase(ExpressionBase left, ExpressionBase right)
        {
            // Both expressions are required, so a null operand is rejected at construction instead
            // of surfacing when the fragment is built.
            Left = left ?? throw new ArgumentNullException(nameof(left));
            Right = right ?? throw new ArgumentNullException(nameof(right));
        }

        /// <summary>
        /// Gets the Left.
        /// </summary>
        public ExpressionBase Left { get; }

        /// <summary>
        /// Gets the Right.
        /// </summary>
        public ExpressionBase Right { get; }

        /// <summary>
        /// The CollectColumnNames.
        /// </summary>
        /// <param name="columns">The columns<see cref="ISet{string}"/>.</param>
        public override void CollectColumnNames(ISet<string> columns)
        {
            // Both sides feed the same set; a column used in both expressions ends up in it only
            // once.
            Left.CollectColumnNames(columns);
            Right.CollectColumnNames(columns);
        }
    }
}
