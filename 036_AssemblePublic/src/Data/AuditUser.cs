namespace Assemble.Public.Data
{
    /// <summary>
    /// The user recorded on an audit event. It carries only identity fields, not the full User.
    /// </summary>
    public class AuditUser : PublicObject
    {
        /// <summary>
        /// An account number, separate from the user identifiers used in Users.User.
        /// </summary>
        public virtual int AccountId { get; set; }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        /// <value>
        /// The email.
        /// </value>
        public virtual string Email { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public virtual string Name { get; set; }
    }
}
