/*
 * Represents one node of a data tree: a code with description and level, linked to its tree,
 * parent and optional category and project, with children held in memory. Extra values live in a
 * dictionary persisted through a JSON string column, and an extension tests flags on the
 * updateable-columns enum.
 */
using Assemble.Domain.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Assemble.Domain.Entities
{
    public static class DataTreeCodeUpdateableColumnsExtensions
    {
        /// <summary>
        /// Returns true when value and flag share any set bit, so for a multi-bit flag a single
        /// matching bit is enough.
        /// </summary>
        public static bool HasFlagFast(this DataTreeCodeUpdateableColumns value, DataTreeCodeUpdateableColumns flag)
        {
            // https://stackoverflow.com/questions/7994490/bitwise-and-in-c-sharp
            return (value & flag) != 0;
        }
    }
    public class DataTreeCode : EntityObject
    {
        public DataTreeCode()
        {
            Children = new List<DataTreeCode>();
            ExtendedProperties = new Dictionary<string, object>();
        }

        public virtual string Code { get; set; }
        public virtual string Description { get; set; }
        public virtual int Level { get; set; }
        public virtual int DataTreeId { get; set; }
        public virtual int? CategoryId { get; set; }
        public virtual int? ParentId { get; set; }
        public virtual int? ProjectId { get; set; }
        public virtual bool IsOrphan { get; set; }
        public virtual List<DataTreeCode> Children { get; set; }

        [NotMapped]
        public virtual Dictionary<string, object> ExtendedProperties { get; set; }
        
        /// <summary>
        /// Maps to the ExtendedProperties column while the dictionary stays unmapped; reading
        /// serializes the current dictionary, and writing a null value or the JSON text null yields
        /// an empty dictionary.
        /// </summary>
        [Column(nameof(ExtendedProperties))]
        public virtual string ExtendedPropertiesJson
        {
            get { return JsonConvert.SerializeObject(ExtendedProperties); }
            set { ExtendedProperties = (value == null ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(value)) ?? new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Returns fallback only when the key is absent; a key stored with a null value returns
        /// null.
        /// </summary>
        public virtual object GetExtendedPropertySafely(string key, object fallback = null)
        {
            if (!ExtendedProperties.ContainsKey(key))
            {
                return fallback;
            }

            return ExtendedProperties[key];
        }

        public override string ToString() => $"{Code} {Description}";
    }
}
