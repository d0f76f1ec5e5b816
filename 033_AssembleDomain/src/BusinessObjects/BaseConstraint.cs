/*
 * Base for property constraints: holds the property name, its type, whether matches are included
 * or excluded, and an ordered list of conditions. Subclasses build equality on ConditionsAreEqual.
 * The parameterless constructor leaves Conditions null, so it must be set before comparing or
 * printing.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Assemble.Domain.BusinessObjects
{
    public abstract class BaseConstraint
    {
        protected BaseConstraint(string property, PropertyType propertyType, params Condition[] conditions)
        {
            Property = property;
            PropertyType = propertyType;
            Conditions = conditions.ToList();
        }

        protected BaseConstraint()
        {

        }

        public int Count { get; set; }
        public string Property { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public PropertyType PropertyType { get; set; }

        public bool IsExcluded { get; set; }
        public List<Condition> Conditions { get; set; }

        /// <summary>
        /// Numeric type alone is not enough: the property named by InstanceRule.InstanceSetProperty
        /// is not treated as numeric, even when typed Numeric.
        /// </summary>
        public bool IsNumeric => PropertyType.Equals(PropertyType.Numeric) && Property != InstanceRule.InstanceSetProperty;
        public bool IsDateTime => PropertyType.Equals(PropertyType.Datetime);

        protected internal bool ConditionsAreEqual(List<Condition> otherConditions)
        {
            // Comparison is order-sensitive: [A, B] and [B, A] have equal counts but differ at
            // index 0, so they are unequal.
            if (otherConditions.Count != Conditions.Count) return false;
            for (var i = 0; i < Conditions.Count; i++)
            {
                if (otherConditions[i].Equals(Conditions[i]))
                    continue;
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            // Produces text like "Exclude Width (c1, c2)", with each condition rendered by its own
            // ToString.
            return $"{(IsExcluded ? "Exclude" : "Include")} {Property} ({string.Join(", ", Conditions)})";
        }
    }
}
