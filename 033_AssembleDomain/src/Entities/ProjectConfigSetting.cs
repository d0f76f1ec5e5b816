/*
 * Stores a setting as JSON text together with its type name, scoped to a project and, when ModelId
 * is set, to one model.
 */
using Assemble.Domain.Core;
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities
{
    public class ProjectConfigSetting : EntityObject
    {
        [DataMember]
        public int ProjectId { get; set; }

        [DataMember]
        public int? ModelId { get; set; }

        [DataMember]
        public string SettingType { get; set; }

        [DataMember]
        public string JsonSetting { get; set; }
    }
}
