/*
 * Stores the settings of a takeoff view, with its filter rules and extra column names kept as JSON
 * strings. SerializeFilters sorts the rules by Property, Operator and Value before writing them.
 * GetFilters sorts them again on read and normalizes each rule's Value: null becomes an empty
 * string and the entity &quot; becomes a double quote.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Core;
using Assemble.Domain.Entities.Takeoff;
using Newtonsoft.Json;

namespace Assemble.Domain.Entities
{
    public class TakeoffView : EntityObject
    {
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual TakeoffGrouping Grouping { get; set; }
        public virtual Model Model { get; set; }
        public virtual int ExpandLevel { get; set; }
        public virtual bool IsDefault { get; set; }
        public virtual Datasource Datasource { get; set; }

        public virtual string SerializedFilters { get; set; }
        /// <summary>
        /// A blank or whitespace SerializedFilters gives an empty array. Otherwise the rules are
        /// deserialized, sorted and changed in place before being materialized into a list.
        /// </summary>
        public virtual IEnumerable<FilterRule> GetFilters()
        {
            return
                string.IsNullOrWhiteSpace(SerializedFilters)
                ? new FilterRule[0]
                : OrderFilters(JsonConvert.DeserializeObject<List<FilterRule>>(SerializedFilters))
                    .Select(f =>
                    {
                        if (f.Value == null)
                            f.Value = "";
                        else if (f.Value.Contains("&quot;"))
                            f.Value = f.Value.Replace("&quot;", "\"");
                        return f;
                    }).ToList();
        }

        /// <summary>
        /// A null argument leaves SerializedFilters unchanged. SerializeAdditionalColumns works
        /// differently: it clears its field on null.
        /// </summary>
        public virtual void SerializeFilters(IEnumerable<FilterRule> filters)
        {
            if (filters != null)
            {
                SerializedFilters = JsonConvert.SerializeObject(OrderFilters(filters));
            }
        }


        public virtual string SerializedAdditionalColumns { get; set; }
        public virtual IEnumerable<string> GetAdditionalColumns()
        {
            return
                string.IsNullOrWhiteSpace(SerializedAdditionalColumns)
                ? new List<string>()
                : JsonConvert.DeserializeObject<List<string>>(SerializedAdditionalColumns);
        }

        /// <summary>
        /// Null clears the field, and GetAdditionalColumns then returns an empty list.
        /// </summary>
        public virtual void SerializeAdditionalColumns(IEnumerable<string> additionalColumns)
        {
            SerializedAdditionalColumns = additionalColumns != null ? JsonConvert.SerializeObject(additionalColumns) : null;
        }


        /// <summary>
        /// Sorting makes the same set of rules serialize to the same JSON whatever order the caller
        /// gave. A null input passes through as null.
        /// </summary>
        private static IEnumerable<FilterRule> OrderFilters(IEnumerable<FilterRule> filters)
        {
            if (filters == null)
            {
                return null;
            }

            // order by for increased query cache efficency
            return filters.OrderBy(x => x.Property).ThenBy(x => x.Operator).ThenBy(x => x.Value);
        }
    }
}
