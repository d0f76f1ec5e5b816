/*
 * Data-tree shapes. DataTreeBase supplies the Name. DataTree adds ids, the last-update date, who
 * updated it and a list of linked property names. CreateDataTreeRequest carries only the inherited
 * Name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Assemble.Public.Data.Projects
{
    public class DataTreeBase
    {
        [DataMember]
        public string Name { get; set; }
    }

    /// <summary>
    /// Data model for DataTree class.
    /// </summary>
    public class DataTree : DataTreeBase
    {
        public DataTree()
        {
            // UpdatedBy starts as a new, empty user object rather than null. LinkedProperties is
            // not set and stays null.
            UpdatedBy = new DataTreeCodeUser();
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int ProjectId { get; set; }

        [DataMember]
        public DateTime LastUpdatedOn { get; set; }

        /// <summary>
        /// Unlike its neighbours, LastUpdatedBy has no DataMember attribute.
        /// </summary>
        public int LastUpdatedBy { get; set; }

        [DataMember]
        public DataTreeCodeUser UpdatedBy { get; set; }

        [DataMember]
        public List<string> LinkedProperties { get; set; }
    }

    /// <summary>
    /// Adds no members, so a create request consists of the Name alone.
    /// </summary>
    public class CreateDataTreeRequest : DataTreeBase
    {
        public CreateDataTreeRequest()
        {
        }
    }
}
