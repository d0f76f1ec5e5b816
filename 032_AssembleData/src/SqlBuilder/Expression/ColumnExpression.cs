using System;
using System.Collections.Generic;
using System.Text;

namespace Assemble.Data.SqlBuilder.Expression
{
    /// <summary>
    /// Represents a table column in an expression. Column expressions are compiled to the column name (prefixed by an alias if present). Column expressions do not generate data parameters.
    /// </summary>
    /// <remarks>
    /// <para>Instances of this class are immutable.</para>
    /// </remarks>
    public sealed class ColumnExpression : ExpressionBase, IEquatable<ColumnExpression>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnExpression"/> class with the specified <paramref name="column"/> name.
        /// </summary>
        /// <param name="column">The column name.</param>
        public ColumnExpression(string column)
        {
            if (column == null)
                throw new ArgumentNullException(nameof(column));
            // Empty names are rejected, so Column always holds at least one character.
            if (string.IsNullOrEmpty(column))
                throw new ArgumentOutOfRangeException(nameof(column), "column must not be empty string");

            Column = column;
        }

        /// <summary>
        /// Gets the column name.
        /// </summary>
        /// <value>The column name.</value>
        public string Column { get; }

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
            // Only these two arguments are used here. The parameter set and map are ignored
            // because a column never creates a data parameter.
            if (builder == null || getTableAlias == null)
                throw new ArgumentNullException(builder == null ? nameof(builder) : nameof(getTableAlias));

            var sb = new StringBuilder();
            // The alias is looked up by column name. A null or empty result leaves the column
            // unqualified.
            var tableAlias = getTableAlias(Column);
            if (!string.IsNullOrEmpty(tableAlias))
            {
                // The alias is appended as given, while the column name goes through the builder
                // to get its dialect-specific form. With alias "t" and column "Name" the result is
                // "t." followed by that form.
                sb.Append(tableAlias);
                sb.Append('.');
            }
            builder.AppendColumnName(Column, sb);
            // A column reference is a single operand and reports precedence 0.
            precedence = 0;
            return sb.ToString();
        }

        /// <summary>
        /// Gets the value of this expression as an associated data parameter. For example, a value expression returns the expression value, a function expression may return the <c>DateTime.Now</c> when the SQL function should be compiled to a <c>GETDATE()</c> call.
        /// </summary>
        /// <returns>The value of this expression as an associated data parameter.</returns>
        public override object GetDataParameterValue()
        {
            // Columns compile to names and never to data parameters, so there is no value to
            // supply.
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

            // Adding a name that is already present does nothing to the set, so a column used
            // twice is listed once.
            columns.Add(Column);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another instance. <see cref="ColumnExpression"/> instances are equivalent if they compile to the same SQL with the same data parameters.
        /// </summary>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        /// <param name="other">The other <see cref="ExpressionBase"/> instance.</param>
        public override bool Equals(ExpressionBase other)
        {
            return Equals(other as ColumnExpression);
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another instance. <see cref="ColumnExpression"/> instances are equivalent if they compile to the same SQL with the same data parameters.
        /// </summary>
        /// <returns><c>true</c> if the other instance is equivalent to this instance; otherwise, <c>false</c>.</returns>
        /// <param name="other">The other <see cref="ColumnExpression"/> instance.</param>
        public bool Equals(ColumnExpression other)
        {
            // The comparison is ordinal and case-sensitive. "Name" and "name" are different
            // columns here, even where the database would treat them alike.
            return other != null && Column == other.Column;
        }

        /// <summary>
        /// Determines whether this instance is equivalent to another object. <see cref="ColumnExpression"/> instances are equivalent if they are also <see cref="ColumnExpression"/> instances and compile to the same SQL with the same data parameters.
        /// </summary>
        /// <param name="obj">The other <see cref="object"/>.</param>
        /// <returns><c>true</c> if the other object is an equivalent <see cref="ColumnExpression"/> instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as ColumnExpression);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // String hash codes are randomized per process in .NET, so this value must not be
            // stored or shared between processes.
            return unchecked(-30716097 ^ Column.GetHashCode());
        }
    }
}
