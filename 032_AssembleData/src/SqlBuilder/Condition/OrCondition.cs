/*
 * Models the disjunction of two conditions, rendered through ConditionBuilder and compared by
 * operands in order, so a OR b is not equal to b OR a.
 */
using System;

namespace Assemble.Data.SqlBuilder.Condition; 
public sealed class OrCondition : BinaryConditionCombinationBase, IEquatable<OrCondition>
{
    /// <summary>
    /// Both operands go to the base class, which exposes them as Left and Right.
    /// </summary>
    public OrCondition(ConditionBase left, ConditionBase right) : base(left, right) { }

    /// <inheritdoc />
    public override string BuildCondition(ConditionBuilder builder, IContext context, out int precedence)
    {
        if (builder == null) {
            throw new ArgumentNullException(nameof(builder));
        }

        // The builder returns the text and reports its precedence through the out parameter.
        return builder.BuildCondition(this, context, out precedence);
    }

    /// <inheritdoc />
    public override bool Equals(ConditionBase other) 
        => Equals(other as OrCondition);

    /// <inheritdoc />
    public bool Equals(OrCondition other) 
        => other != null && Left.Equals(other.Left) && Right.Equals(other.Right);

    /// <inheritdoc />
    public override bool Equals(object? obj) 
        => Equals(obj as OrCondition);

    /// <inheritdoc />
    public override int GetHashCode() 
        => 1321101952 ^ Left.GetHashCode() ^ SwapWords(Right.GetHashCode());
}
