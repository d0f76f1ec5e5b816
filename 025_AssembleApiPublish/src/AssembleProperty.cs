/*
 * Holds one named property value with a PropertyType tag, a unit and an optional group. The typed
 * constructors chain to the general one, so the tag follows the value's type: string gives Text,
 * bool gives Bool, int gives Int and double gives Number. ToString renders a short one-line form
 * for display.
 */
using Assemble.Public.Data.Geometry;
using Assemble.Public.Publish;
using System;
using System.Numerics;

namespace Assemble.Api.Publish
{
    public class AssembleProperty : IAssembleProperty
    {
        public AssembleProperty()
        {

        }

        /// <summary>
        /// The value is not checked against type here. IsEditable and IsCustom stay false and the
        /// source fields stay null under every constructor.
        /// </summary>
        public AssembleProperty(string name, object value, PropertyType type, AssembleUnit units = AssembleUnit.Unitless, string group = null)
        {
            this.Name = name;
            this.Value = value;
            this.Type = type;
            this.Unit = units;
            this.Group = group;
        }

        public AssembleProperty(string name, string value, AssembleUnit units = AssembleUnit.Unitless, string group = null)
            : this(name, value, PropertyType.Text, units, group)
        {
        }

        public AssembleProperty(string name, bool value, AssembleUnit units = AssembleUnit.Unitless, string group = null)
            : this(name, value, PropertyType.Bool, units, group)
        {
        }

        /// <summary>
        /// Overload choice follows the argument: a literal 3 lands here as Int, while 3.0 goes to
        /// the double overload as Number.
        /// </summary>
        public AssembleProperty(string name, int value, AssembleUnit units = AssembleUnit.Unitless, string group = null)
            : this(name, value, PropertyType.Int, units, group)
        {
        }

        public AssembleProperty(string name, double value, AssembleUnit units = AssembleUnit.Unitless, string group = null)
            : this(name, value, PropertyType.Number, units, group)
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

        /// <summary>
        /// Example: Name "Width", Value 2.5, Type Number, Unitless, Group "Dims" gives "Width = 2.5
        /// (N) [Dims]".
        /// </summary>
        public override string ToString()
        {
            // First letter of type: e.g. (T)ext, (B)ool, etc.
            string units = (Unit == AssembleUnit.Unitless) ? "" : $" {Unit.ToString()}";
            // A null or empty group adds nothing.
            string group = (String.IsNullOrEmpty(Group)) ? "" : $" [{Group}]";
            // Only the first character of the enum member's name is shown.
            return $"{this.Name} = {this.Value}{units} ({this.Type.ToString()[0]}){group}";
        }
    }
}
