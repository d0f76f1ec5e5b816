/*
 * One value in an item's update list, together with its source parameter type, a referenced
 * category and a custom flag. All four are data contract members.
 */
using System.Runtime.Serialization;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Sync;
using Assemble.Domain.Interfaces;
using Newtonsoft.Json;

namespace Assemble.Dto.Contracts
{
    [DataContract]
    public class UpdateValue
    {
        [DataMember]
        public object Value { get; set; }

        [DataMember]
        public string SourceParameterType { get; set; }

        [DataMember]
        public ApplicationCategory ReferencedCategory { get; set; }

        [DataMember]
        public bool IsCustom { get; set; }
    }
}
