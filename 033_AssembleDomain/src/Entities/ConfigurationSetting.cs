/*
 * Data-contract key/value configuration entry with a flag saying whether clients may see it.
 */
using Assemble.Domain.Core;
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities;

[DataContract]
public class ConfigurationSetting : EntityObject
{
    [DataMember]
    public virtual string SettingKey { get; set; }

    [DataMember]
    public virtual string Value { get; set; }

    [DataMember]
    public virtual bool ClientVisible { get; set; }
}
