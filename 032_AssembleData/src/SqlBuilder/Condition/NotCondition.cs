/*
 * Wraps another condition to negate it. The builder renders it, column names come from the wrapped
 * condition, and equality recurses into the wrapped condition's own Equals.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Data.SqlBuilder.Condition; 
public sealed class NotCondition : ConditionBase, IEquatable<NotCondition>
{
    /// <summary>
    /// A null inner condition is rejected up front, so CollectColumnNames, Equals and GetHashCode
    /// can dereference Condition without checks.
    /// </summary>
    public NotCondition(ConditionBase condition) 
        => Condition = condition ?? throw new ArgumentNullException(nameof(condition));

    public ConditionBase Condition { get; }

    /// <inheritdoc />
    public override string BuildCondition(ConditionBuilder builder, IContext context, out int precedence)
    {
        if (builder == null) {
            throw new ArgumentNullException(nameof(builder));
        }

        // The builder, not this class, decides how the negation is written and what precedence
        // results.
        return builder.BuildCondition(this, context, out precedence);
    }

    /// <inheritdoc />
    public override void CollectColumnNames(ISet<string> columns) 
        => Condition.CollectColumnNames(columns);

    /// <inheritdoc />
    public override bool Equals(ConditionBase? other) 
        => Equals(other as NotCondition);

    /// <inheritdoc />
    public bool Equals(NotCondition? other) 
        => other != null && Condition.Equals(other.Condition);

    /// <inheritdoc />
    public override bool Equals(object? obj) 
        => Equals(obj as NotCondition);

    /// <inheritdoc />
    public override int GetHashCode() 
        => 1414107988 ^ Condition.GetHashCode();
}
