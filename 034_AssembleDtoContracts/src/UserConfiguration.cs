/*
 * A user name and an administrator flag. ToString joins both into a single comma-separated line.
 */
using System;
using System.Runtime.Serialization;

namespace Assemble.Dto.Contracts
{
    [DataContract]
    public class UserConfiguration
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsAdministrator { get; set; }

        public override string ToString()
        {
            return String.Format("Name: {0}, IsAdminstrator: {1}", this.Name, this.IsAdministrator);
        }
    }
}
