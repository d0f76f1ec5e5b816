using System;
using System.Runtime.Serialization;

namespace Assemble.Dto.Contracts
{
    /// <summary>
    /// A host category by name, with the host's id when known. Equal by name.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ApplicationCategory
    {
        public ApplicationCategory(string name, int? id = null)
        {
            Name = name;
            Id = id;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int? Id { get; set; }

        public override bool Equals(object obj) => obj is ApplicationCategory other && other.Name == Name;

        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => Id.HasValue ? $"{Name} ({Id})" : Name;
    }
}
