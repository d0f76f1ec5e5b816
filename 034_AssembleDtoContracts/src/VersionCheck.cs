/*
 * Version check result: a current flag plus required and assembly version strings, all of them
 * data members.
 */
using System.Runtime.Serialization;

namespace Assemble.Dto.Contracts
{
    [DataContract]
    public class VersionCheck
    {
        [DataMember]
        public bool IsCurrent { get; set; }

        [DataMember]
        public string RequiredVersion { get; set; }

        [DataMember]
        public string AssemblyVersion { get; set; }
    }
}
