using System;
using System.Collections.Generic;
using Assemble.Data.SqlBuilder.Expression;

namespace Assemble.Data.SqlBuilder.Order
{
    /// <summary>
    /// Represents an expression in a SQL <c>ORDER BY</c> clause.
    /// </summary>
    /// <remarks>
    /// <para>Instances of this class are immutable.</para>
    /// </remarks>
    public sealed class OrderExpression : ExpressionBase, IEquatable<OrderExpression>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderExpression"/> class with the specified <paramref name="orderExpression"/> and <paramref name="ascending"/>.
        /// </summary>
        /// <param name="orderExpression">The expression to order the result set by.</param>
        /// <param name="ascending"><c>true</c> to order the results in ascending order; <c>false</c> to order the results in descending order.</param>
        public OrderExpression(ExpressionBase orderExpression, bool ascending = true)
        {
            // Expression is never null after construction, so Equals and GetHashCode can
            // dereference it without checking.
            Expression = orderExpression ?? throw new ArgumentNullException(nameof(orderExpression));
            Ascending = ascending;
        }

        /// <summary>
        /// Gets the expression to order the result set by.
        /// </summary>
        /// <value>The expression to order the result set by.</value>
        public ExpressionBase Expression { get; }

        /// <summary>
        /// Gets a value indicating whether to order the results in ascending order.
        /// </summary>
        /// <value><c>true</c> to order the results in ascending order; otherwise, <c>false</c>.</value>
        public bool Ascending { get; }

        /// <summary>
        /// Builds SQL for this expression as a fragment in isolation.
        /// </summary>
        /// <param name="builder">The <see cref="FragmentBuilder"/> used to build dialect-specific SQL.</param>
        /// <param name="getTableAlias">A function which gets the table alias (if available) for a specified column.</param>
        /// <param name="existingParameterNames">The set of data parameter names already in use. If any new data parameters are added to the SQL fragment, they must be added to this set.</param>
        /// <param name="expressionToParameterMap">A map of expressions to data parameters they are compiled to.</param>
        /// <param name="precedence">The precedence of the generated SQL. Smaller values bind less tightly.</param>
        /// <returns>A SQL fragment.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is <c>null</c>. -or- <paramref name="getTableAlias"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">Some aspect of the expression is unsupported for the current dialect.</exception>
        public override string BuildExpressionFragment(FragmentBuilder builder, Func<string, string> getTableAlias, ISet<string> existingParameterNames, IDictionary<ExpressionBase, string> expressionToParameterMap, out int precedence)
        {
            // The direction keyword is always written, even for the default ascending order.
            // Precedence is passed through unchanged from the inner expression. For example,
            // column Name with alias t, descending, gives "t." plus the dialect's form of Name
            // plus " desc".
            return Expression.BuildExpressionFragment(builder, getTableAlias, existingParameterNames, expressionToParameterMap, out precedence) + (Ascending ? " asc" : " desc");
        }

        /// <summary>
        /// Gets the value of this expression as an associated data parameter. For example, a value expression returns the expression value, a function expression may return the <c>DateTime.Now</c> when the SQL function should be compiled to a <c>GETDATE()</c> call.
        /// </summary>
        /// <returns>The value of this expression as an associated data parameter.</returns>
        public override object GetDataParameterValue()
        {
            // An ordering has no value of its own and never becomes a data parameter.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Collects the columns referenced by this instance. This will be called before compiling the expression to a parameter, so it is not necessary to obfuscate the values.
        /// </summary>
        /// <param name="columns">The set of column names referenced by this instance and its descendants. Items may be added to this variable; this set will never contain duplicates (case- and culture-sensitive ordinal comparer).</param>
        public override void CollectColumnNames(ISet<string> columns)
        {
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));

            // The ordering adds no columns itself. Only those of the wrapped expression are
            // collected.
            Expression.CollectColumnNames(columns);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another instance. <see cref="OrderExpression"/> instances are equivalent if they compile to the same SQL with the same data parameters.
        /// </summary>
        /// <param name="other">The other <see cref="ExpressionBase"/> instance.</param>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(ExpressionBase other)
        {
            // The as cast yields null for any other expression type, so those compare unequal.
            return Equals(other as OrderExpression);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another instance. <see cref="OrderExpression"/> instances are equivalent if they compile to the same SQL with the same data parameters.
        /// </summary>
        /// <param name="other">The other <see cref="OrderExpression"/> instance.</param>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        public bool Equals(OrderExpression other)
        {
            // Direction is part of identity, so ordering by one column ascending and ordering by
            // it descending are different instances.
            return other != null
                && Ascending == other.Ascending
                && Expression.Equals(other.Expression);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another object. <see cref="OrderExpression"/> instances are equivalent if they are also <see cref="OrderExpression"/> instances and compile to the same SQL with the same data parameters.
        /// </summary>
        /// <param name="obj">The other <see cref="object"/>.</param>
        /// <returns><c>true</c> if the other object is an equivalent <see cref="OrderExpression"/> instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as OrderExpression);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // Boolean hash codes are 1 for true and 0 for false, so the two directions of one
            // expression differ in the lowest bit. Both parts come from members that Equals
            // compares, so equal instances hash alike.
            return unchecked(-30716097 ^ Expression.GetHashCode() ^ Ascending.GetHashCode());
        }
    }
}
