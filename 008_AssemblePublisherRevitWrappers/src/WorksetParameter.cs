/*
 * Holds a name, value and type for one workset parameter. The rest of IParameter gives fixed
 * answers: read-only, not custom, with no unit or enum id. The Source properties,
 * ReferencedCategory and InheritedFromType keep their defaults unless a caller sets them.
 */
using System.Diagnostics.CodeAnalysis;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.Revit.Wrappers
{
    public  class WorksetParameter :IParameter
    {
        public ParameterType Type { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }

        public string UnitType => null;
        public int? EnumId => null;
        public bool IsReadOnly => true;
        public bool IsCustom => false;
        public bool IsAssemble => false;

        public bool InheritedFromType { get; set; }
        public string SourceParameterType { get; set; }
        public string SourceParameterGroup { get; set; }
        public string SourceStorageType { get; set; }
        public string ReferencedCategory { get; set; }
    }
}
