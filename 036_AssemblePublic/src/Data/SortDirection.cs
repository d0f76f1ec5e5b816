/*
 * Sort order, where Asc is 0, so an unset value reads as Asc.
 */
namespace Assemble.Public.Data
{
    public enum SortDirection
    {
        Asc,
        Desc
    }

}
