/*
 * Holds one project setting, optionally tied to a model, with its type name and a value typed as
 * object.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data.Projects
{
	public class ProjectConfigSetting
	{
		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public int ProjectId { get; set; }

		[DataMember]
		public int? ModelId { get; set; }

		[DataMember]
		public string SettingType { get; set; }

		[DataMember]
		public object JsonSetting { get; set; }
	}
}
