/*
 * Holds one named property value together with its PropertyType, unit and optional group. The
 * typed constructors chain to the general one, so the C# type of the value decides PropertyType.
 * The extra metadata, such as IsEditable or SourceStorageType, is set only through the properties.
 */
using Assemble.Public.Publish;

namespace Assemble.Api.Publish
{
    public class AssembleProperty : IAssembleProperty
    {
        public AssembleProperty()
        {
            Unit = AssembleUnit.None;
        }

        /// <summary>
        /// Sets only these five members; the metadata properties below keep their defaults.
        /// </summary>
        public AssembleProperty(string name, object value, PropertyType type, 
            AssembleUnit units = AssembleUnit.None, string group = null)
        {
            Name = name;
            Value = value;
            Type = type;
            Unit = units;
            Group = group;
        }

        public AssembleProperty(string name, string value, 
            AssembleUnit units = AssembleUnit.None, string group = null)
            : this(name, value, PropertyType.String, units, group)
        {
        }

        public AssembleProperty(string name, bool value, 
            AssembleUnit units = AssembleUnit.None, string group = null)
            : this(name, value, PropertyType.Boolean, units, group)
        {
        }

        public AssembleProperty(string name, int value,
            AssembleUnit units = AssembleUnit.None, string group = null)
            : this(name, value, PropertyType.Integer, units, group)
        {
        }

        public AssembleProperty(string name, double value, 
            AssembleUnit units = AssembleUnit.None, string group = null)
            : this(name, value, PropertyType.Double, units, group)
        {
        }

        public string Name { get; set; }
        public object Value { get; set; }
        public PropertyType Type { get; set; }
        public AssembleUnit Unit { get; set; }
        public string Group { get; set; }
        public bool IsEditable { get; set; }
        public string SourceParameterType { get; set; }
        public string SourceStorageType { get; set; }
        public string ReferencedCategory { get; set; }
        public bool IsCustom { get; set; }

        public override string ToString()
        {
            // A unit of None and a null or empty group are left out of the text entirely.
            var unit = Unit == AssembleUnit.None ? "" : $" {Unit}";
            var grp = string.IsNullOrEmpty(Group) ? "" : " [" + Group + "]";

            // Only the first letter of the type name is shown. Example: Name "Width", Value 3,
            // Integer type, no unit, Group "Dimensions" gives "Width = 3 (I) [Dimensions]".
            return $"{Name} = {Value}{unit} ({Type.ToString()[0]}){grp}";
        }
    }
}
