using System;
using System.Runtime.Serialization;

namespace Assemble.Dto.Contracts
{
    /// <summary>
    /// A model version as a publisher uploads it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ModelVersionDto
    {
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public bool IsMerged { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public DateTime CreatedDate { get; set; }

        [DataMember]
        public string CreatedBy { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public int ParentModelId { get; set; }

        [DataMember]
        public string Source { get; set; }
    }

    /// <summary>
    /// Fault detail when a model version is completed without any data.
    /// </summary>
    [DataContract]
    public class EmptyModelVersionFault
    {
        public EmptyModelVersionFault(string message)
        {
            Message = message;
        }

        [DataMember]
        public string Message { get; set; }
    }
}
