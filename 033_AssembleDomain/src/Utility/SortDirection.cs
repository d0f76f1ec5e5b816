/*
 * Sort order with fixed values: Asc is 0 and Desc is 1.
 */
namespace Assemble.Domain.Utility
{
    public enum SortDirection
    {
        Asc = 0,
        Desc = 1
    }
}
