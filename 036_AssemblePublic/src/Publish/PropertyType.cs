/*
 * Storage kinds of a published value, with Integer at 0 as the default.
 */
namespace Assemble.Public.Publish
{
    public enum PropertyType
    {
        Integer,
        ElementId,
        None,
        String,
        Double,
        Boolean
    }
}
