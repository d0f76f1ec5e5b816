/*
 * Abstract base for turning expression objects into SQL text. A database-specific subclass
 * supplies the join and build logic, and Create picks the subclass for SqlServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Data.SqlBuilder.Expression;
using Assemble.Data.SqlBuilder.SqlServer;

namespace Assemble.Data.SqlBuilder;

public abstract class ExpressionBuilder
{
	public abstract string JoinExpressions(IEnumerable<ExpressionBase> expressions, string joinBy, int precedence, IContext context);

	public abstract string JoinExpression(ExpressionBase expression, string joinWith, int precedence, IContext context);

	public abstract string BuildExpression(ExpressionBase expression, IContext context);

	public static ExpressionBuilder Create(DatabaseType type)
	{
		if (type == DatabaseType.SqlServer)
		{
			return new SqlServerExpressionBuilder();
		}
		throw new NotSupportedException("ExpressionBuilder does not support " + Enum.GetName(typeof(DatabaseType), type) + ".");
	}

	/// <summary>
	/// Builds each expression with the same context and joins the results with a comma and a space.
	/// For example, three expressions give "x, y, z", and an empty sequence gives an empty string.
	/// </summary>
	public string BuildExpression(IEnumerable<ExpressionBase> expressions, IContext context)
	{
		return string.Join(", ", expressions.Select((ExpressionBase ex) => BuildExpression(ex, context)));
	}
}
