/*
 * Parameter value implementing IParameter. Every constructor chains to the parameterless one, so
 * new instances start read-only. The two-argument form sets Type to Text for strings and to Number
 * for any other value, null included. ToString prints name, value, unit, type and the value's
 * runtime type name on one indented line.
 */
using Assemble.Domain.Interfaces;
using System.Text;

namespace Assemble.Publisher.Common.Publishing
{
    public class EditableParameter : IParameter
    {
        public EditableParameter()
        {
            IsReadOnly = true;
        }

        public bool IsReadOnly { get; set; }

        public EditableParameter(string name, object value, ParameterType type, string unitType = "", string sourceGroup = null) : this()
        {
            this.Name = name;
            this.Value = value;
            this.Type = type;
            this.UnitType = unitType;
            this.SourceParameterGroup = sourceGroup;
        }

        /// <summary>
        /// A null value is not a string, so it gets ParameterType.Number.
        /// </summary>
        public EditableParameter(string name, object value) : this(name, value, value is string ? ParameterType.Text : ParameterType.Number)
        {
        }

        public bool IsCustom { get; set; }

        public string Name
        {
            get;
            set;
        }

        public ParameterType Type
        {
            get;
            set;
        }

        public string UnitType
        {
            get;
            set;
        }

        public object Value
        {
            get;
            set;
        }

        public int? EnumId { get; set; }

        public string SourceParameterType { get; set; }

        public string SourceParameterGroup { get; set; }

        public string SourceStorageType { get; set; }

        public string ReferencedCategory { get; set; }

        public bool InheritedFromType { get; set; }

        /// <summary>
        /// Always false for this type.
        /// </summary>
        public bool IsAssemble => false;

        public override string ToString()
        {
            // Width = 2.5 with unit m and type Number prints Parm:Width=2.5 m (Number - Double)
            // after six spaces; the value text follows the current culture. A null value leaves
            // both value slots empty.
            return new StringBuilder()
                .Append("      Parm:").Append(Name)
                .Append("=").Append(Value != null ? Value.ToString() : "")
                .Append(" ").Append(UnitType)
                .Append(" (").Append(Type)
                .Append(" - ").Append(Value != null ? Value.GetType().Name : "")
                .Append(")")
                .ToString();
        }
    }
}
