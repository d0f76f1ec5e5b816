/*
 * Turns condition objects into SQL text for a given database type. The public BuildCondition
 * checks its arguments and then passes this builder to the condition's own BuildCondition. The
 * protected typed overloads, one per condition class, each return SQL text and a precedence value
 * through an out parameter. A subclass such as the SQL Server builder supplies those overloads.
 * Create is the factory that picks the subclass.
 */
using System;
using Assemble.Data.SqlBuilder.Condition;
using Assemble.Data.SqlBuilder.SqlServer;

namespace Assemble.Data.SqlBuilder;

public abstract class ConditionBuilder
{
	/// <summary>
	/// Each overload renders one kind of condition and reports a precedence value through the out
	/// parameter. The subclass decides what the numbers are and how they are compared.
	/// </summary>
	protected internal abstract string BuildCondition(AndCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(NotCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(OrCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(EqualCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(NotEqualCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(NullCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(NotNullCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(LessThanCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(GreaterThanCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(LessThanOrEqualCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(GreaterThanOrEqualCondition condition, IContext context, out int precedence);

	protected internal abstract string BuildCondition(InCondition condition, IContext context, out int precedence);

	/// <summary>
	/// Both arguments are checked here, so a null condition or context throws ArgumentNullException
	/// before any SQL text is produced.
	/// </summary>
	public string BuildCondition(ConditionBase condition, IContext context)
	{
		if (condition == null)
		{
			throw new ArgumentNullException("condition");
		}
		if (context == null)
		{
			throw new ArgumentNullException("context");
		}
		// The precedence of the outermost condition is discarded, because the result is returned
		// whole and not placed inside another operator.
		int precedence;
		return condition.BuildCondition(this, context, out precedence);
	}

	/// <summary>
	/// Only DatabaseType.SqlServer gets a builder. Any other value throws NotSupportedException,
	/// and the message names the enum member.
	/// </summary>
	public static ConditionBuilder Create(DatabaseType type)
	{
		if (type == DatabaseType.SqlServer)
		{
			return new SqlServerConditionBuilder();
		}
		throw new NotSupportedException("ConditionBuilder does not support " + Enum.GetName(typeof(DatabaseType), type) + ".");
	}
}
