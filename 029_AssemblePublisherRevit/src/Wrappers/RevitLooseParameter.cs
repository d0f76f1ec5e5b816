/*
 * A plain, settable parameter record that implements IParameter with no logic of its own; whoever
 * builds it sets the fields that apply.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitLooseParameter : IParameter
    {
        public ParameterType Type { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public string UnitType { get; set; }
        public int? EnumId { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsCustom { get; set; }
        public bool IsAssemble { get; set; }
        public bool InheritedFromType { get; set; }
        public string SourceParameterType { get; set; }
        public string SourceParameterGroup { get; set; }
        public string SourceStorageType { get; set; }
        public string ReferencedCategory { get; set; }
    }
}
