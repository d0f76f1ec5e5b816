/*
 * Project-level record of a user in a project, identified by profile id, email and name. The role
 * is given both as an id and as a name.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("ProjectUser")]
    public class ProjectUserDto : BaseProjectObject
    {
        [XmlAttribute]
        public virtual int ProfileId { get; set; }

        [XmlAttribute]
        public virtual string? Email { get; set; }

        [XmlAttribute]
        public virtual string? UserName { get; set; }

        /// <summary>
        /// RoleId and RoleName are set independently, and nothing here keeps them consistent.
        /// </summary>
        [XmlAttribute]
        public virtual int RoleId { get; set; }

        [XmlAttribute]
        public virtual string? RoleName { get; set; }
    }
}
