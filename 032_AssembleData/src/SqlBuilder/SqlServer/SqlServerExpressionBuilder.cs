/*
 * Renders expression operands into SQL Server text by asking each expression to build its own
 * fragment with the fragment builder and with the alias lookup, parameter names and
 * expression-to-parameter map taken from the context. JoinExpressions joins several operands with
 * a separator, JoinExpression renders one operand and appends a suffix, and BuildExpression
 * renders one operand on its own. The first two wrap an operand in parentheses when its reported
 * precedence exceeds the caller's threshold.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Assemble.Data.SqlBuilder.Expression;

namespace Assemble.Data.SqlBuilder.SqlServer
{
    internal class SqlServerExpressionBuilder : ExpressionBuilder
    {
        #region Private instance variables

        private readonly SqlServerFragmentBuilder _fragmentBuilder;

        #endregion

        #region Constructors

        /// <summary>
        /// Without an argument it creates its own fragment builder instead of sharing one passed in
        /// by a condition builder.
        /// </summary>
        public SqlServerExpressionBuilder()
            : this(new SqlServerFragmentBuilder())
        {
        }

        public SqlServerExpressionBuilder(SqlServerFragmentBuilder fragmentBuilder)
        {
            _fragmentBuilder = fragmentBuilder;
        }

        #endregion

        #region Public methods: SqlBuilder.Expression.Expressions.ExpressionBuilder overrides

        public override string JoinExpressions(IEnumerable<ExpressionBase> expressions, string joinBy, int precedence, IContext context)
        {
            var sb = new StringBuilder();
            foreach (var e in expressions)
            {
                // The separator goes in only after some text exists, so operands a, b and c joined
                // with "," become a,b,c with no leading comma.
                if (0 < sb.Length) sb.Append(joinBy);

                string fragmentString = e.BuildExpressionFragment(
                    _fragmentBuilder, context.GetTableAlias,
                    context.ExistingParameterNames,
                    context.ExpressionToParameterMap, out int fragmentPrecedence);
                if (precedence < fragmentPrecedence)
                {
                    sb.Append('(');
                    sb.Append(fragmentString);
                    sb.Append(')');
                }
                else
                {
                    sb.Append(fragmentString);
                }
            }

            return sb.ToString();
        }

        public override string JoinExpression(ExpressionBase expression, string joinWith, int precedence, IContext context)
        {
            var sb = new StringBuilder();
            string fragmentString = expression.BuildExpressionFragment(
                _fragmentBuilder, context.GetTableAlias, context.ExistingParameterNames, context.ExpressionToParameterMap,
                out int fragmentPrecedence);
            if (precedence < fragmentPrecedence)
            {
                sb.Append('(');
                sb.Append(fragmentString);
                sb.Append(')');
            }
            else
            {
                sb.Append(fragmentString);
            }

            // When the operand was wrapped, the suffix follows the closing parenthesis.
            sb.Append(joinWith);
            return sb.ToString();
        }

        public override string BuildExpression(ExpressionBase expression, IContext context)
        {
            // The reported precedence is discarded, so the fragment is returned without any
            // parentheses.
            return expression.BuildExpressionFragment(
                _fragmentBuilder, context.GetTableAlias, context.ExistingParameterNames, context.ExpressionToParameterMap,
                out _);
        }
        #endregion
    }
}
