/*
 * Turns a tree of condition objects into SQL Server condition text by double dispatch: each
 * condition's BuildCondition calls back the matching overload here, which renders its children
 * recursively and reports its own precedence through the out parameter. Logical nodes (and, or,
 * not) recurse through JoinConditions or directly, while comparison, null and in nodes hand their
 * operands to the SqlServerExpressionBuilder. A parent wraps a child in parentheses only when the
 * child's precedence number is greater than the threshold the parent uses, so lower numbers bind
 * tighter. The same IContext is passed down the whole walk, so every node resolves table aliases
 * and parameters against the same state.
 */
using Assemble.Data.SqlBuilder.Condition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Assemble.Data.SqlBuilder.SqlServer
{
    internal class SqlServerConditionBuilder : ConditionBuilder
    {
        #region Private constants

        /// <summary>
        /// Lower values bind tighter; a child is parenthesised only when its value is greater than
        /// the threshold its parent passes in.
        /// </summary>
        private const int PRECEDENCE_COMPARISON = 0x4; // =, !=

        private const int PRECEDENCE_NOT = 0x5; // NOT x

        private const int PRECEDENCE_AND = 0x6; // AND

        /// <summary>
        /// IN shares the OR level, so an IN nested inside an AND (6 &lt; 7) comes out wrapped in
        /// parentheses.
        /// </summary>
        private const int PRECEDENCE_OR_IN = 0x7; // OR, IN (x1,x2,..)

        #endregion

        #region Private instance variables

        private readonly SqlServerExpressionBuilder _expressionBuilder;

        /// <summary>
        /// One fragment builder instance is shared with _expressionBuilder; the field initializer
        /// runs before the constructor body, so the field is already set when the constructor hands
        /// it over.
        /// </summary>
        private readonly SqlServerFragmentBuilder _fragmentBuilder = new SqlServerFragmentBuilder();

        #endregion

        #region Constructors

        public SqlServerConditionBuilder()
        {
            _expressionBuilder = new SqlServerExpressionBuilder(this._fragmentBuilder);
        }

        #endregion

        #region Protected/internal methods: SqlBuilder.Condition.Conditions.ConditionBuilder overrides

        protected internal override string BuildCondition(AndCondition condition, IContext context, out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_AND;
            // Both sides go through JoinConditions at the AND threshold, so a nested AND (6) stays
            // bare while a nested OR (7) is wrapped, e.g. a and (b or c).
            return JoinConditions(new[] { condition.Left, condition.Right }, " and ", PRECEDENCE_AND, context);
        }

        protected internal override string BuildCondition(NotCondition condition, IContext context, out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            var conditionString = condition.Condition.BuildCondition(this, context, out int conditionPrecedence);
            var sb = new StringBuilder();
            // A child numbered above NOT is wrapped, e.g. not (a and b); a comparison (4) or
            // another NOT (5) is not, giving not a = b or not not a.
            if (PRECEDENCE_NOT < conditionPrecedence)
            {
                sb.Append("not (");
                sb.Append(conditionString);
                sb.Append(')');
            }
            else
            {
                sb.Append("not ");
                sb.Append(conditionString);
            }

            precedence = PRECEDENCE_NOT;
            return sb.ToString();
        }

        protected internal override string BuildCondition(OrCondition condition, IContext context, out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_OR_IN;
            // Only children numbered above 7 get parentheses, so nested ORs, ANDs and comparisons
            // are all written bare.
            return JoinConditions(new[] { condition.Left, condition.Right }, " or ", PRECEDENCE_OR_IN, context);
        }

        protected internal override string BuildCondition(EqualCondition condition, IContext context, out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            // Both operands are rendered by the expression builder against the comparison
            // threshold, so any operand whose own precedence exceeds 4 is wrapped; the other
            // comparison overloads follow the same pattern with a different operator.
            return _expressionBuilder.JoinExpressions(new[] { condition.Left, condition.Right }, "=",
                PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(NotEqualCondition condition, IContext context, out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            return _expressionBuilder.JoinExpressions(new[] { condition.Left, condition.Right }, "!=",
                PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(NullCondition condition, IContext context, out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            // JoinExpression renders the single operand, wrapped if its precedence exceeds 4, and
            // then appends the suffix, giving e.g. x is null.
            return _expressionBuilder.JoinExpression(condition.Expression, " is null", PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(NotNullCondition condition, IContext context,
            out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            return _expressionBuilder.JoinExpression(condition.Expression, " is not null",
                PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(LessThanCondition condition, IContext context,
            out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            return _expressionBuilder.JoinExpressions(new[] { condition.Left, condition.Right }, "<",
                PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(GreaterThanCondition condition, IContext context,
            out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            return _expressionBuilder.JoinExpressions(new[] { condition.Left, condition.Right }, ">",
                PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(LessThanOrEqualCondition condition, IContext context,
            out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            return _expressionBuilder.JoinExpressions(new[] { condition.Left, condition.Right }, "<=",
                PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(GreaterThanOrEqualCondition condition, IContext context,
            out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            precedence = PRECEDENCE_COMPARISON;
            return _expressionBuilder.JoinExpressions(new[] { condition.Left, condition.Right }, ">=",
                PRECEDENCE_COMPARISON, context);
        }

        protected internal override string BuildCondition(InCondition condition, IContext context, out int precedence)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            // The left operand is rendered straight through the fragment builder rather than
            // JoinExpression, so the IN threshold alone decides whether it is wrapped.
            var leftString = condition.Expression.BuildExpressionFragment(this._fragmentBuilder, context.GetTableAlias,
                context.ExistingParameterNames, context.ExpressionToParameterMap, out int leftPrecedence);
            var sb = new StringBuilder();
            if (PRECEDENCE_OR_IN < leftPrecedence)
            {
                sb.Append('(');
                sb.Append(leftString);
                sb.Append(')');
            }
            else
            {
                sb.Append(leftString);
            }

            // Threshold 0 means any value fragment reporting a precedence above 0 is wrapped in
            // parentheses inside the list; values are separated by bare commas.
            var valuesString = _expressionBuilder.JoinExpressions(condition.Values, ",", 0, context);
            sb.Append(" in (");
            sb.Append(valuesString);
            sb.Append(')');

            precedence = PRECEDENCE_OR_IN;
            return sb.ToString();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Renders each condition through its own BuildCondition, which dispatches back into this
        /// builder, joins the results with joinBy, and wraps any whose reported precedence exceeds
        /// the given threshold.
        /// </summary>
        private string JoinConditions(IEnumerable<ConditionBase> conditions, string joinBy, int precedence,
            IContext context)
        {
            var sb = new StringBuilder();
            foreach (var c in conditions)
            {
                // The separator is written only once the buffer holds text, so it never leads the
                // result; if the first condition renders empty, the next one is written without a
                // separator.
                if (0 < sb.Length) sb.Append(joinBy);

                string condString = c.BuildCondition(this, context, out int condPrecedence);
                if (precedence < condPrecedence)
                {
                    sb.Append('(');
                    sb.Append(condString);
                    sb.Append(')');
                }
                else
                {
                    sb.Append(condString);
                }
            }

            return sb.ToString();
        }

        #endregion
    }
}
