using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Assemble.Public.Data.Users
{
    /// <summary>
    /// Serialized as a User XML element with its scalar fields as attributes. In JSON, Email is
    /// renamed "userEmail".
    /// </summary>
    [System.Serializable]
    [XmlRoot("User")]
    public class User : PublicDataObject
    {

        /// <summary>
        /// Gets or Sets the Id from SQL DB
        /// </summary>
        [XmlAttribute]
        public virtual int ProfileId { get; set; }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        /// <value>
        /// The email.
        /// </value>
        [JsonProperty(PropertyName = "userEmail")]
        [XmlAttribute]
        public virtual string Email { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [XmlAttribute]
        public virtual string UserName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is administrator.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is administrator; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute]
        public virtual bool IsAdministrator { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute]
        public virtual bool IsEnabled { get; set; }


        /// <summary>
        /// An XML attribute like the other flags; it defaults to false when missing.
        /// </summary>
        [XmlAttribute]
        public virtual bool ReceiveNotifications { get; set; }

        /// <summary>
        /// Gets or sets the profile user identifier.
        /// </summary>
        /// <value>
        /// The profile user identifier.
        /// </value>
        [JsonProperty(PropertyName = "id")]
        [XmlIgnore]
        public virtual int UserId { get; set; }
    }

    /// <summary>
    /// Assigns a user a named role in one project.
    /// </summary>
    public class UserRole : PublicDataObject
    {
        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        /// <value>
        /// The user.
        /// </value>
        public virtual User User { get; set; }

        /// <summary>
        /// Gets or sets the project identifier.
        /// </summary>
        /// <value>
        /// The project identifier.
        /// </value>
        public virtual int ProjectId { get; set; }

        /// <summary>
        /// Gets or sets the role.
        /// </summary>
        /// <value>
        /// The role.
        /// </value>
        public virtual string Role { get; set; }
    }

    /// <summary>
    /// A User with invitation and logon details. The dates are null when the event has not
    /// happened.
    /// </summary>
    public class UserViewModel : User
    {
        public string AcceptInvitationLink { get; set; }

        public System.DateTime? InvitationLastSentDate { get; set; }

        public System.DateTime? LastLogonDate { get; set; }
    }

}
