/*
 * A Property subclass that adds data type, dimension type and data type definition strings.
 */
namespace Assemble.Domain.Entities
{
    public class TypedProperty : Property
    {
        public TypedProperty(string name)
            : base(name) { }

        public string DataType { get; set; }
        public string DimensionType { get; set; }
        public string DataTypeDefinition { get; set; }
    }
}
