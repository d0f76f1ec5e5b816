using System;
using System.Collections.Generic;

namespace Assemble.Data.SqlBuilder.Expression
{
    /// <summary>
    /// Represents a literal value in an expression. Value expressions are compiled to data parameters.
    /// </summary>
    /// <remarks>
    /// <para>Instances of this class are immutable.</para>
    /// </remarks>
    public sealed class ValueExpression : ExpressionBase, IEquatable<ValueExpression>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValueExpression"/> class with the specified <paramref name="value"/>.
        /// </summary>
        /// <param name="value">The value of this expression.</param>
        public ValueExpression(object value)
        {
            // Value may be null. Equality and hashing treat null as a value in its own right.
            Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValueExpression"/> class with the specified <paramref name="value"/> and <paramref name="suggestedParameterName"/>.
        /// </summary>
        /// <param name="value">The value of this expression.</param>
        /// <param name="suggestedParameterName">An optional suggested name for the data parameter associated with this value expression.</param>
        public ValueExpression(object value, string suggestedParameterName)
        {
            Value = value;
            // A null suggestion leaves the choice of name to the builder's default.
            SuggestedParameterName = suggestedParameterName;
        }

        /// <summary>
        /// Gets the expression value.
        /// </summary>
        /// <value>The expression value.</value>
        public object Value { get; }

        /// <summary>
        /// Gets the suggested name for the data parameter associated with this value expression.
        /// </summary>
        /// <value>The suggested name for the data parameter associated with this value expression. If this value is <c>null</c>, the default name is used.</value>
        public string SuggestedParameterName { get; }

        /// <summary>
        /// Builds SQL for this expression as a fragment in isolation.
        /// </summary>
        /// <param name="builder">The <see cref="FragmentBuilder"/> used to build dialect-specific SQL.</param>
        /// <param name="getTableAlias">A function which gets the table alias (if available) for a specified column.</param>
        /// <param name="existingParameterNames">The set of data parameter names already in use. If any new data parameters are added to the SQL fragment, they must be added to this set.</param>
        /// <param name="expressionToParameterMap">A map of expressions to data parameters they are compiled to.</param>
        /// <param name="precedence">The precedence of the generated SQL. Smaller values bind less tightly.</param>
        /// <returns>A SQL fragment.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is <c>null</c>. -or- <paramref name="expressionToParameterMap"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">Some aspect of the expression is unsupported for the current dialect.</exception>
        public override string BuildExpressionFragment(FragmentBuilder builder, Func<string, string> getTableAlias, ISet<string> existingParameterNames, IDictionary<ExpressionBase, string> expressionToParameterMap, out int precedence)
        {
            // getTableAlias is not needed, since a value never refers to a column.
            if (builder == null || expressionToParameterMap == null)
                throw new ArgumentNullException(builder == null ? nameof(builder) : nameof(expressionToParameterMap));

            string parameterName;
            // The map is keyed by value equality. Two separate but equal value expressions in one
            // query therefore share a single data parameter instead of adding a second one.
            if (!expressionToParameterMap.TryGetValue(this, out parameterName))
            {
                // The name is chosen against the names already in use, so the new parameter does
                // not clash with one from elsewhere in the query.
                parameterName = builder.ChooseDataParameterName(SuggestedParameterName, existingParameterNames);
                // Recording the name here lets later equal expressions reuse it.
                expressionToParameterMap.Add(this, parameterName);
            }

            precedence = 0;
            // The map holds the plain name. The dialect-specific placeholder is produced on every
            // call.
            return builder.BuildParameterName(parameterName);
        }

        /// <summary>
        /// Gets the value of this expression as an associated data parameter. For example, a value expression returns the expression value, a function expression may return the <c>DateTime.Now</c> when the SQL function should be compiled to a <c>GETDATE()</c> call.
        /// </summary>
        /// <returns>The value of this expression as an associated data parameter.</returns>
        public override object GetDataParameterValue()
        {
            // Returned as stored, including null.
            return Value;
        }

        /// <summary>
        /// Collects the columns referenced by this instance. This will be called before compiling the expression to a parameter, so it is not necessary to obfuscate the values.
        /// </summary>
        /// <param name="columns">The set of column names referenced by this instance and its descendants. Items may be added to this variable; this set will never contain duplicates (case- and culture-sensitive ordinal comparer).</param>
        public override void CollectColumnNames(ISet<string> columns)
        {
            // there are no columns referenced by this value, it's just a value!
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another instance. <see cref="ValueExpression"/> instances are equivalent if they compile to the same SQL with the same data parameters.
        /// </summary>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        /// <param name="other">The other <see cref="ExpressionBase"/> instance.</param>
        public override bool Equals(ExpressionBase other)
        {
            return Equals(other as ValueExpression);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another instance. <see cref="ValueExpression"/> instances are equivalent if they compile to the same SQL with the same data parameters.
        /// </summary>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        /// <param name="other">The other <see cref="ValueExpression"/> instance.</param>
        public bool Equals(ValueExpression other)
        {
            // Value.Equals uses the equality of the runtime type. A boxed int 1 and a boxed long 1
            // are therefore different values and get different parameters. The suggested name also
            // takes part, so equal values with different suggestions are kept apart.
            return other != null
                && (Value == null ? other.Value == null : Value.Equals(other.Value))
                && SuggestedParameterName == other.SuggestedParameterName;
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another object. <see cref="ValueExpression"/> instances are equivalent if they are also <see cref="ValueExpression"/> instances and compile to the same SQL with the same data parameters.
        /// </summary>
        /// <param name="obj">The other <see cref="object"/>.</param>
        /// <returns><c>true</c> if the other object is an equivalent <see cref="ValueExpression"/> instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as ValueExpression);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // A null Value or a null name contributes 0. Each part comes from a member that Equals
            // compares, so equal instances hash alike.
            return unchecked(-207821135
                ^ (Value == null ? 0 : Value.GetHashCode())
                ^ (SuggestedParameterName == null ? 0 : SwapWords(SuggestedParameterName.GetHashCode())));
        }
    }
}
