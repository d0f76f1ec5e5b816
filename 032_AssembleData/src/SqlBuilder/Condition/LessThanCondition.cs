/*
 * Models a less-than comparison of two expressions. Rendering is delegated to a ConditionBuilder,
 * and equality is based on the operand pair in order.
 */
using System;

using Assemble.Data.SqlBuilder.Expression;

namespace Assemble.Data.SqlBuilder.Condition; 
public sealed class LessThanCondition : BinaryExpressionComparisonBase, IEquatable<LessThanCondition>
{
    /// <summary>
    /// The operands are held by the base class. a &lt; b and b &lt; a are not equal, since Equals
    /// compares Left to Left and Right to Right.
    /// </summary>
    public LessThanCondition(ExpressionBase left, ExpressionBase right) : base(left, right) {}
        
        
    /// <inheritdoc />
    public override string BuildCondition(ConditionBuilder builder, IContext context, out int precedence)
    {
        if (builder == null) {
            throw new ArgumentNullException(nameof(builder));
        }

        // Passing this, typed as LessThanCondition, picks the builder overload for this exact type
        // at compile time. That overload also sets precedence.
        return builder.BuildCondition(this, context, out precedence);
    }

    /// <inheritdoc />
    public override bool Equals(ConditionBase other) => Equals(other as LessThanCondition);

    /// <inheritdoc />
    public bool Equals(LessThanCondition? other) 
        => other != null &&
            Left.Equals(other.Left) &&
            Right.Equals(other.Right);

    /// <inheritdoc />
    public override bool Equals(object? obj)
        => Equals(obj as LessThanCondition);

    /// <inheritdoc />
    public override int GetHashCode() 
        => 1735441457 ^ Left.GetHashCode() ^ SwapWords(Right.GetHashCode());
}
