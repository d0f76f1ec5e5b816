/*
 * Maps a named record whose long key is marked as a database-generated identity through the Key
 * and Identity attributes, and serializes it as a data contract.
 */
using Assemble.Domain.Core;
using MicroOrm.Dapper.Repositories.Attributes;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities
{
    [DataContract]
    public class NullSourceType : IEntity<long>
    {
        [Key]
        [Identity]
        [DataMember]
        public virtual long Id { get; set; }

        [DataMember]
        public virtual string Name { get; set; }
    }
}
