/*
 * Comparison operators for takeoff filters, with fixed explicit numbers from zero through seven.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Filter Comparison operators
    /// </summary>
    public enum FilterOperation
    {
        IsEqualTo=0,
        IsNotEqualTo=1,
        IsLessThan=2,
        IsLessOrEqualTo=3,
        IsGreaterThan=4,
        IsGreaterOrEqualTo=5,
        Contains=6,
        DoesNotContain=7,
    }
}
