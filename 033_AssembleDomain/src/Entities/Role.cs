using System.Runtime.Serialization;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// A named role a user holds in a project (table dbo.[Role]).
    /// </summary>
    [DataContract(IsReference = true)]
    public class Role : EntityObject
    {
        [DataMember]
        public virtual string Name { get; set; }
    }
}
