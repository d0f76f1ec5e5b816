/*
 * Extends AssemblePropertyDefault with the owning ProjectId and an optional DataTreeId that may be
 * null.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data.Projects
{
    public class AssembleProperty : AssemblePropertyDefault
    {
        public AssembleProperty()
        {

        }

        [DataMember]
        public int ProjectId { get; set; }

        [DataMember]
        public int? DataTreeId { get; set; }
    }
}
