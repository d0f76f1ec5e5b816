/*
 * Describes a user's membership in a project for both JSON and XML. JSON renames several members:
 * ProfileId becomes userId and UserId becomes id. XML writes most members as attributes of a
 * ProjectUser element and skips the administrator flag and UserId.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Assemble.Public.Data.Projects
{
	[Serializable]
	[XmlRoot("ProjectUser")]
	public class ProjectUser : PublicDataObject
	{
		[JsonProperty(PropertyName = "userId")]
		[XmlAttribute]
		public virtual int ProfileId { get; set; }

		[JsonProperty(PropertyName = "userEmail")]
		[XmlAttribute]
		public virtual string Email { get; set; }

		[XmlAttribute]
		public virtual string UserName { get; set; }

		[XmlAttribute]
		public virtual int ProjectId { get; set; }

		[XmlAttribute]
		public virtual string ProjectName { get; set; }

		[XmlAttribute]
		public virtual int RoleId { get; set; }

		[JsonProperty(PropertyName = "role")]
		[XmlAttribute]
		public virtual string RoleName { get; set; }

		[JsonProperty(PropertyName = "isAssembleAdministrator")]
		[XmlIgnore]
		public virtual bool IsAdministrator { get; set; }

		[JsonProperty(PropertyName = "id")]
		[XmlIgnore]
		public virtual int UserId { get; set; }
	}
}
