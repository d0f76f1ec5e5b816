/*
 * Models a not-null test on a single expression. The constructor rejects null and the builder
 * renders the text and precedence. Column names come from the expression alone, and equality and
 * hashing depend only on that expression.
 */
using System;
using System.Collections.Generic;

using Assemble.Data.SqlBuilder.Expression;

namespace Assemble.Data.SqlBuilder.Condition; 
/// <summary>
///     Represents the &quot;NOT NULL&quot; expression. This class cannot be inherited.
/// </summary>
public sealed class NotNullCondition : ConditionBase, IEquatable<NotNullCondition>
{
    /// <summary>
    /// Rejecting null here lets the later members call into Expression without null checks.
    /// </summary>
    public NotNullCondition(ExpressionBase expression) 
        => Expression = expression ?? throw new ArgumentNullException(nameof(expression));

    public ExpressionBase Expression { get; }

    /// <inheritdoc />
    public override string BuildCondition(ConditionBuilder builder, IContext context, out int precedence)
    {
        if (builder == null) {
            throw new ArgumentNullException(nameof(builder));
        }

        // Routes to the builder overload for NotNullCondition. The builder, not this class, sets
        // precedence.
        return builder.BuildCondition(this, context, out precedence);
    }

    /// <inheritdoc />
    public override void CollectColumnNames(ISet<string> columns) 
        => Expression.CollectColumnNames(columns);

    /// <inheritdoc />
    public override bool Equals(ConditionBase? other) 
        => Equals(other as NotNullCondition);

    /// <inheritdoc />
    public bool Equals(NotNullCondition? other)
        => other != null && Expression.Equals(other.Expression);

    /// <inheritdoc />
    public override bool Equals(object? obj) 
        => Equals(obj as NotNullCondition);

    /// <inheritdoc />
    public override int GetHashCode()
        => -1088387392 ^ Expression.GetHashCode();
}
