/*
 * Carries one parameter for publishing. The parameterless constructor serves object initializers.
 * The other constructor copies name, value, unit, group, storage details and flags from an
 * IAssembleProperty.
 */
using System;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Assemble.Public.Publish;

namespace Assemble.Api.Publish
{
    internal class AsmParameter : IParameter
    {
        public AsmParameter()
        {
            //Empty constructor for object initializers
        }

        public AsmParameter(IAssembleProperty prop)
        {
            Name = prop.Name;
            Value = prop.Value;
            // This is a plain numeric cast between enums, so ParameterType has to keep the same
            // underlying values as the property's type enum.
            Type = (ParameterType)prop.Type;
            // A unit of None becomes an empty string. Any other unit passes its enum name through
            // SplitUpperCaseToString.
            UnitType = prop.Unit == AssembleUnit.None ? "" : prop.Unit.ToString().SplitUpperCaseToString();
            SourceParameterGroup = prop.Group;
            // Read-only is the inverse of the property's editable flag.
            IsReadOnly = !prop.IsEditable;
            SourceParameterType = prop.SourceParameterType;
            SourceStorageType = prop.SourceStorageType;
            ReferencedCategory = prop.ReferencedCategory;
            IsCustom = prop.IsCustom;
        }

        #region IParameter Impl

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
        #endregion
    }
}
