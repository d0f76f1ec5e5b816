/*
 * Property data kinds; Publish.PropertyType is a separate enum whose members and values differ.
 */
namespace Assemble.Public.Data
{
    public enum PropertyType
    {
        Numeric,
        String,
        Boolean,
        Date,
        DataTree,
        Shorttext
    }
}
