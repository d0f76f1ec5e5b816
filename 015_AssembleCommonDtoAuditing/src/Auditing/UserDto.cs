/*
 * Two user shapes for auditing. UserDto writes all six of its fields as XML attributes under a
 * User root. AuditUserDto carries no XML attributes, so XmlSerializer would write its members as
 * child elements.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing
{
    [Serializable]
    [XmlRoot("User")]
    public class UserDto
    {
        [XmlAttribute]
        public virtual int Id { get; set; }

        [XmlAttribute]
        public virtual int ProfileId { get; set; }

        [XmlAttribute]
        public virtual string UserName { get; set; }

        [XmlAttribute]
        public virtual string Email { get; set; }

        [XmlAttribute]
        public virtual bool IsAdministrator { get; set; }

        [XmlAttribute]
        public virtual bool IsEnabled { get; set; }
    }

    /// <summary>
    /// The user an audit event is recorded for; Id is the profile id.
    /// </summary>
    [Serializable]
    public class AuditUserDto
    {
        public virtual int Id { get; set; }

        /// <summary>
        /// Nullable, so a user without an account can still be recorded.
        /// </summary>
        public virtual int? AccountId { get; set; }

        public virtual string Email { get; set; }

        public virtual string Name { get; set; }
    }
}
