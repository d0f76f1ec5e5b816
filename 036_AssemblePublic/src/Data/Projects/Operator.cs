/*
 * Comparison operators, where an unset value reads as Equals, which is 0.
 */
namespace Assemble.Public.Data.Projects
{
    public enum Operator
    {
        Equals,
        NotEquals,
        Like,
        NotLike,
        LessThan,
        LessThanOrEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo
    }
}
