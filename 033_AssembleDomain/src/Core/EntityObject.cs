using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using MicroOrm.Dapper.Repositories.Attributes;

namespace Assemble.Domain.Core
{
    /// <summary>
    /// Base class for business entities.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class EntityObject : IEntity, IEntity<int>
    {
        /// <summary>
        /// Unique identifier for this entity.
        /// </summary>
        [DataMember]
        [Key]
        [IdentityAttribute]
        public virtual int Id { get; set; }
        
        /// <summary>
        /// Not mapped as part of the database.  Provides the ability
        /// for the application to store temporary data as part of the org
        /// </summary>
        public virtual object Tag { get; set; }
    }
}
