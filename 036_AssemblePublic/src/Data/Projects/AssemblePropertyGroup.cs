/*
 * A data-contract model that links a display group to a project and to the group before it. It
 * also holds a list of integer property associations and a list of category names. A copy
 * constructor builds one group from another.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Model class for associating properties with a group.
    /// </summary>
    [DataContract]
    public class AssemblePropertyGroup
    {
        public AssemblePropertyGroup()
        {
        }

        /// <summary>
        /// Both lists are assigned by reference, so the copy and the source share the same
        /// PropertyAssociations and CategoryNames lists. Adding to one shows up in the other. A
        /// null group throws on the first read.
        /// </summary>
        public AssemblePropertyGroup(AssemblePropertyGroup group)
        {
            Id = group.Id;
            Display = group.Display;
            ProjectId = group.ProjectId;
            PreceedingGroupId = group.PreceedingGroupId;
            PropertyAssociations = group.PropertyAssociations;
            CategoryNames = group.CategoryNames;
        }


        /// <summary>
        /// Each property carries DataMember, so all six belong to the group's data contract.
        /// </summary>
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Display { get; set; }
        [DataMember]
        public int? ProjectId { get; set; }
        [DataMember]
        public int? PreceedingGroupId { get; set; }
        [DataMember]
        public List<int> PropertyAssociations { get; set; }
        [DataMember]
        public List<string> CategoryNames { get; set; }
    }
}
