/*
 * Describes one parameter value as it is published. It can be filled property by property, or
 * copied from an IAssembleProperty through the second constructor, which turns the property's unit
 * and editability into display text and a read-only flag.
 */
using System;
using Assemble.Domain;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Assemble.Public.Publish;
using Assemble.Dto.Contracts.Interfaces;


namespace Assemble.Api.Publish
{
	internal class AsmParameter : IParameter
	{
        public AsmParameter() {}

        /// <summary>
        /// EnumId, IsAssemble and InheritedFromType are not copied here and keep their defaults.
        /// </summary>
        public AsmParameter(IAssembleProperty prop)
	    {
	        Name = prop.Name;
	        Value = prop.Value;
	        Type = prop.Type;
	        // NoUnit gives an empty string rather than the enum name; any other unit's enum name
	        // is passed through SplitUpperCaseToString.
	        UnitType = prop.Unit == AssembleUnit.NoUnit ? "" : prop.Unit.ToString().SplitUpperCaseToString();
	        SourceParameterGroup = prop.Group;
	        // The flag is inverted: an editable source property becomes a parameter that is not
	        // read-only.
	        IsReadOnly = !prop.IsEditable ;
	        SourceParameterType = prop.SourceParameterType;
	        SourceStorageType = prop.SourceStorageType;
            ReferencedCategory = prop.ReferencedCategory;
	        IsCustom = prop.IsCustom;
	    }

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
