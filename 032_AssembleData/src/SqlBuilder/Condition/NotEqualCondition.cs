/*
 * Models a not-equal comparison of two expressions, rendered through ConditionBuilder and compared
 * by operand pair in order. Its hash constant differs from LessThanCondition's, so the two don't
 * hash alike over the same operands.
 */
using System;

using Assemble.Data.SqlBuilder.Expression;

namespace Assemble.Data.SqlBuilder.Condition; 
/// <summary>
///     Represents the not equal-to expression. This class cannot be inherited.
/// </summary>
public sealed class NotEqualCondition : BinaryExpressionComparisonBase, IEquatable<NotEqualCondition>
{
    /// <summary>
    /// Holds no state of its own; Left and Right live in the base class.
    /// </summary>
    public NotEqualCondition(ExpressionBase left, ExpressionBase right) : base(left, right) {}

    /// <inheritdoc />
    public override string BuildCondition(ConditionBuilder builder, IContext context, out int precedence)
    {
        if (builder == null) {
            throw new ArgumentNullException(nameof(builder));
        }

        // Overload resolution on the static type of this selects the builder method for not-equal,
        // which also supplies precedence.
        return builder.BuildCondition(this, context, out precedence);
    }

    /// <inheritdoc />
    public override bool Equals(ConditionBase other) 
        => Equals(other as NotEqualCondition);

    /// <inheritdoc />
    public bool Equals(NotEqualCondition? other) 
        => other != null && Left.Equals(other.Left) && Right.Equals(other.Right);

    /// <inheritdoc />
    public override bool Equals(object? obj) 
        => Equals(obj as NotEqualCondition);

    /// <inheritdoc />
    public override int GetHashCode() 
        => -336034460 ^ Left.GetHashCode() ^ SwapWords(Right.GetHashCode());
}
