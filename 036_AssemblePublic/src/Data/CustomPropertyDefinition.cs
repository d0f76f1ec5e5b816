/*
 * Custom property definition holding its category, name, data type, dimension type and property
 * group. RevitParameterTransform and AutoCadParameterTransform are kept as raw strings, and Id is
 * inherited from PublicDataObject.
 */
using Assemble.Public.Data.Projects;
using System.Runtime.Serialization;

namespace Assemble.Public.Data
{
    public class CustomPropertyDefinition : PublicDataObject
    {
        [DataMember]
        public Category Category { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string RevitParameterTransform { get; set; }

        [DataMember]
        public string AutoCadParameterTransform { get; set; }

        [DataMember]
        public string DataType { get; set; }

        [DataMember]
        public DimensionType DimensionType { get; set; }

        [DataMember]
        public string PropertyGroup { get; set; }

    }
}
