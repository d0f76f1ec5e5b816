/*
 * Models a less-than-or-equal comparison of two expressions. SQL generation goes through
 * ConditionBuilder, and two instances are equal when their Left and Right operands match in the
 * same positions.
 */
using System;

using Assemble.Data.SqlBuilder.Expression;

namespace Assemble.Data.SqlBuilder.Condition; 
/// <summary>
///     Represents the less-than or equal expression. This class cannot be inherited.
/// </summary>
public sealed class LessThanOrEqualCondition : BinaryExpressionComparisonBase, IEquatable<LessThanOrEqualCondition>
{
    /// <summary>
    /// The operands are handed to the base class, and equality and hashing read them back as Left
    /// and Right.
    /// </summary>
    public LessThanOrEqualCondition(ExpressionBase left, ExpressionBase right) : base(left, right) {}

    /// <inheritdoc />
    public override string BuildCondition(ConditionBuilder builder, IContext context, out int precedence)
    {
        if (builder == null) {
            throw new ArgumentNullException(nameof(builder));
        }

        // Dispatches to the ConditionBuilder overload for this type, which returns the text and
        // sets precedence.
        return builder.BuildCondition(this, context, out precedence);
    }

    /// <inheritdoc />
    public override bool Equals(ConditionBase other)
        => Equals(other as LessThanOrEqualCondition);

    /// <inheritdoc />
    public bool Equals(LessThanOrEqualCondition? other) 
        => other != null && Left.Equals(other.Left) && Right.Equals(other.Right);

    /// <inheritdoc />
    public override bool Equals(object? obj) 
        => Equals(obj as LessThanOrEqualCondition);

    /// <inheritdoc />
    public override int GetHashCode() 
        => 1414107988 ^ Left.GetHashCode() ^ SwapWords(Right.GetHashCode());
}
