/*
 * One property with a name, boxed object value, unit, group and source descriptors. Type resolves
 * to this namespace's PropertyType, not the Data one, and only IsCustom is settable.
 */
namespace Assemble.Public.Publish
{
    public interface IAssembleProperty
    {
        string Name { get; }
        object Value { get; }
        PropertyType Type { get; }
        AssembleUnit Unit { get; }
        string Group { get; }
        bool IsEditable { get; }
        string SourceParameterType { get; }
        string SourceStorageType { get; }
        string ReferencedCategory { get; }
        bool IsCustom { get; set; }
    }
}
