/*
 * Serializable description of one parameter. It holds the key, a display name, an untyped value,
 * the unit, the type, source metadata, flags, and a referenced category. Every property except
 * HasBeenConverted is a data member.
 */
using System;
using System.Runtime.Serialization;
using Assemble.Domain.Interfaces;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    [DataContract]
    public class ParameterDto : IConvertableParameter
    {
        [DataMember]
        public string Key { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public object Value { get; set; }
        [DataMember]
        public string UnitType { get; set; }
        [DataMember]
        public int? EnumId { get; set; }
        [DataMember]
        public ParameterType Type { get; set; }
        [DataMember]
        public bool IsCustom { get; set; }
        [DataMember]
        public bool IsAssemble { get; set; }
        [DataMember]
        public string SourceParameterType { get; set; }
        [DataMember]
        public string SourceParameterGroup { get; set; } 
        [DataMember]
        public string SourceStorageType { get; set; } 
        [DataMember]
        public bool IsReadOnly { get; set; }
        
        [DataMember]
        public bool InheritedFromType { get; set; }
        
        [DataMember]
        public string ReferencedCategory { get; set; }
        
        /// <summary>
        /// Not a data member, so a copy received through the data contract serializer reads false
        /// here.
        /// </summary>
        public bool HasBeenConverted { get; set; }
    }
}
