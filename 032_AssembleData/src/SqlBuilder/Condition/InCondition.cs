/*
 * Models testing one expression against a fixed, non-empty, ordered list of value expressions. The
 * constructor validates the values and copies them once. Rendering goes to a ConditionBuilder
 * overload for this type. Equality and hashing compare the expression and then the values in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Assemble.Data.SqlBuilder.Expression;

namespace Assemble.Data.SqlBuilder.Condition; 
public sealed class InCondition : ConditionBase, IEquatable<InCondition> {

    private readonly ExpressionBase[] _values;

    /// <summary>
    /// Casting the array to IEnumerable routes the call to the validating constructor below, not
    /// back to this one.
    /// </summary>
    public InCondition(ExpressionBase expression, params ExpressionBase[] values)
        : this(expression, (IEnumerable<ExpressionBase>)values) { }
        
        
    public InCondition(ExpressionBase expression, IEnumerable<ExpressionBase> values)
    {
        Expression = expression ?? throw new ArgumentNullException(nameof(expression));
            
        if (values == null) {
            throw new ArgumentNullException(nameof(values));
        }

        // The input is enumerated once into a new list, so later changes to it don't reach this
        // instance. A null element throws ArgumentOutOfRangeException, not ArgumentNullException.
        var result = new List<ExpressionBase>();
        foreach (var value in values) {
            if (value == null) {
                throw new ArgumentOutOfRangeException(nameof(values), "Enumerable must not contain null element.");
            }

            result.Add(value);
        }

        if (result.Count == 0) {
            throw new ArgumentOutOfRangeException(nameof(values), "Enumerable must not be empty.");
        }

        _values = result.ToArray();
    }

    public ExpressionBase Expression { get; }

    public IReadOnlyList<ExpressionBase> Values => _values;

    /// <inheritdoc />
    public override string BuildCondition(
        ConditionBuilder builder,
        IContext context,
        out int precedence)
    {
        if (builder == null) {
            throw new ArgumentNullException(nameof(builder));
        }

        return builder.BuildCondition(this, context, out precedence);
    }

    /// <inheritdoc />
    public override void CollectColumnNames(ISet<string> columns)
    {
        Expression.CollectColumnNames(columns);
        foreach (var value in _values) {
            value.CollectColumnNames(columns);
        }
    }

    /// <inheritdoc />
    public override bool Equals(ConditionBase? other) 
        => Equals(other as InCondition);

    /// <inheritdoc />
    public bool Equals(InCondition? other)
    {
        // Order matters here: x IN (1, 2) and x IN (2, 1) are not equal, because the values are
        // compared index by index.
        if (other == null || !Expression.Equals(other.Expression) || _values.Length != other._values.Length) {
            return false;
        }

        for (var i = 0; i < _values.Length; i++) {
            if (!_values[i].Equals(other._values[i])) {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) 
        => Equals(obj as InCondition);

    /// <inheritdoc />
    public override int GetHashCode() {
        // Only the expression, the count and the middle value are mixed in. With 4 values the
        // middle index is 4 / 2 = 2, so equal conditions always hash alike.
        return -428572859 ^ Expression.GetHashCode() ^ _values.Length ^ (_values.Length == 0 ? 0 : SwapWords(_values[_values.Length / 2].GetHashCode()));
    }
}
