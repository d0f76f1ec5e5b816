/*
 * Entity for a code in a hierarchy of assembly codes, with a level, optional category, parent and
 * project ids, and child codes. Free-form extra values live in a dictionary that is persisted as a
 * JSON text column.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Assemble.Domain.Core;
using Newtonsoft.Json;

namespace Assemble.Domain.Entities;

public class AssemblyCode : EntityObject
{
    /// <summary>
    /// Starting with empty collections lets callers add children and look up extended properties
    /// without null checks.
    /// </summary>
    public AssemblyCode()
    {
        Children = new List<AssemblyCode>();
        ExtendedProperties = new Dictionary<string, object>();
    }

    public virtual string Code { get; set; }

    public virtual string Description { get; set; }

    public virtual int Level { get; set; }

    public virtual int? CategoryId { get; set; }

    public virtual int? ParentId { get; set; }

    public virtual int? ProjectId { get; set; }

    public virtual List<AssemblyCode> Children { get; set; }

    [NotMapped]
    public virtual Dictionary<string, object> ExtendedProperties { get; set; }

    /// <summary>
    /// This is the stored column. Setting it replaces the dictionary, and a null value or a JSON
    /// "null" yields an empty dictionary.
    /// </summary>
    [Column("ExtendedProperties")]
    public virtual string ExtendedPropertiesJson
    {
        get => JsonConvert.SerializeObject(ExtendedProperties);
        set => ExtendedProperties = (value == null ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(value))
            ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Returns fallback when the key is absent. A null key makes the dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public virtual object GetExtendedPropertySafely(string key, object fallback = null)
    {
        if (!ExtendedProperties.ContainsKey(key))
        {
            return fallback;
        }

        return ExtendedProperties[key];
    }

    /// <summary>
    /// A null Code or Description concatenates as empty, so Code "A1" with a null Description gives
    /// "A1 ".
    /// </summary>
    public override string ToString() => Code + " " + Description;
}
