/*
 * Holds the state that SQL generation passes around: a table-alias lookup, the parameter names
 * already taken, and a map from expression to parameter name. Create builds the SQL Server context
 * for that database type and throws for any other type.
 */
using System;
using System.Collections.Generic;
using Assemble.Data.SqlBuilder.Expression;
using Assemble.Data.SqlBuilder.SqlServer;

namespace Assemble.Data.SqlBuilder;

public abstract class ContextBase : IContext
{
	protected ContextBase(Func<string, string> getTableAlias, IEnumerable<string> existingParameterNames)
	{
		// A null lookup is replaced by one that returns null for every table, so callers can
		// invoke GetTableAlias without checking it first.
		GetTableAlias = getTableAlias ?? ((string x) => null);
		// Comparison is ordinal, so names that differ only in case are treated as different. The
		// names passed in are copied into a new set here.
		ExistingParameterNames = new HashSet<string>(StringComparer.Ordinal);
		if (existingParameterNames != null)
		{
			ExistingParameterNames.UnionWith(existingParameterNames);
		}
		// The map starts empty for each context.
		ExpressionToParameterMap = new Dictionary<ExpressionBase, string>();
	}

	public Func<string, string> GetTableAlias { get; }

	public ISet<string> ExistingParameterNames { get; }

	public IDictionary<ExpressionBase, string> ExpressionToParameterMap { get; }

	public static IContext Create(DatabaseType type, Func<string, string> getTableAlias, IEnumerable<string> existingParameterNames)
	{
		if (type == DatabaseType.SqlServer)
		{
			return new SqlServerContext(getTableAlias, existingParameterNames);
		}
		throw new NotSupportedException("Context does not support " + Enum.GetName(typeof(DatabaseType), type) + ".");
	}
}
