using Assemble.Public.Data.Grid;

namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// Comparison operator for the data passed in in <see cref="FilterInput"/>.
    /// </summary>
    public enum Operator
    {
        /// <summary>
        /// Implicit values 0 to 7 in declaration order, with Equals as the default value.
        /// </summary>
        Equals,
        NotEquals,
        Like,
        NotLike,
        LessThan,
        LessThanOrEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo,
        Is,
        Contains,
        GreaterThanStrict,
        LessThanStrict,
        GreaterThanOrEqual,
        LessThanOrEqual,
        Equal
    }
}
