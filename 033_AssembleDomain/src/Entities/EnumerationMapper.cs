/*
 * Translates between integer enumeration values and their text for a named property, optionally
 * depending on a category. Initialize splits the maps into category-free and per-category lookups,
 * and each public method goes through FindEnumerations, which tries the exact category, then any
 * stored category contained in the given name, then the category-free entries. Map and UnMap
 * return the input unchanged when nothing matches. For data contract serialization both lookups
 * are compressed into byte members before writing and restored after reading.
 */
using Assemble.Common.Dto.Utility;
using Assemble.Domain.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities
{
    [DataContract]
    public class EnumerationMapper : IEnumerationMapper
    {
        /// <summary>
        /// Property name to integer-to-text map, built from rows whose CategoryName is blank.
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> _propertyEnumerationsAllCats;
        /// <summary>
        /// Category name to property name to integer-to-text map, built from rows with a category.
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<int, string>>> _propertyEnumerationsByCat;

        public EnumerationMapper(IEnumerable<EnumerationMap> maps)
        {
            Initialize(maps);
        }

        protected void Initialize(IEnumerable<EnumerationMap> maps)
        {
            // Materialized once because it is enumerated twice below.
            var enumerationMaps = maps.ToArray();

            // ToDictionary throws on two rows with the same IntValue for one property, or on a
            // null PropertyName; names are grouped case-sensitively.
            _propertyEnumerationsAllCats = enumerationMaps
                .Where(x => string.IsNullOrWhiteSpace(x.CategoryName))
                .GroupBy(x => x.PropertyName)
                .ToDictionary(x => x.Key, y => y.ToDictionary(z => z.IntValue, z => z.TextValue));

            _propertyEnumerationsByCat = enumerationMaps
                .Where(x => !string.IsNullOrWhiteSpace(x.CategoryName))
                .GroupBy(x => x.CategoryName)
                .ToDictionary(y => y.Key, y => y
                                               .GroupBy(z => z.PropertyName)
                                               .ToDictionary(a => a.Key,
                                                   b => b.ToDictionary(c => c.IntValue, c => c.TextValue)));
        }

        public bool HasValues(string parameterName, string categoryName)
        {
            var v = FindEnumerations(parameterName, categoryName);
            return v != null;
        }

        public List<string> GetValues(string parameterName, string categoryName)
        {
            var v = FindEnumerations(parameterName, categoryName);
            // Text values in dictionary order, or an empty list when no lookup is found.
            return v?.Values.ToList() ?? new List<string>();
        }

        public string GetProperValue(string parameterName, string categoryName, string value)
        {
            var values = FindEnumerations(parameterName, categoryName);
            if (values != null)
            {
                // Returns the stored spelling of a case-insensitive match, so open gives Open when
                // Open is stored; null when nothing matches.
                return values.Values.FirstOrDefault(v => v.Equals(value, StringComparison.InvariantCultureIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// With 2 mapped to Closed, Map returns the string Closed; an unmapped 7 comes back as the
        /// boxed int 7.
        /// </summary>
        public object Map(string parameterName, int value, string categoryName)
        {
            // if found category, find the proper value
            var v = FindEnumerations(parameterName, categoryName);
            if (v != null && v.TryGetValue(value, out var textValue))
            {
                return textValue;
            }

            // if not found, just return the original value
            return value;
        }
        
        public object UnMap(string parameterName, string value, string categoryName)
        {
            // if found category, find the proper value
            var v = FindEnumerations(parameterName, categoryName);
            if (v != null)
            {
                // Returns the first key, in dictionary order, whose text matches ignoring case, as
                // a boxed int.
                foreach (var values in v)
                {
                    if (values.Value.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return values.Key;
                    }
                }
            }

            // if not found, just return the original value
            return value;
        }

        /// <summary>
        /// A null categoryName throws at the first lookup.
        /// </summary>
        private Dictionary<int, string> FindEnumerations(string parameterName, string categoryName)
        {
            // try to find values keyed on parameter + category
            if (_propertyEnumerationsByCat.TryGetValue(categoryName, out var cats) && cats.TryGetValue(parameterName, out var em))
            {
                return em;
            }

            // try to find values keyed on parameter + contained-in category
            var keys = _propertyEnumerationsByCat.Keys;
            // The substring test is ordinal and case-sensitive: for Structural Walls a stored key
            // Walls matches. A matching key lacking the parameter does not stop the search.
            foreach (var key in keys)
            {
                if (categoryName.Contains(key))
                {
                    cats = _propertyEnumerationsByCat[key];
                    if (cats.TryGetValue(parameterName, out em))
                    {
                        return em;
                    }
                }
            }

            // lastly, try to find values keyed on parameter, without a category
            if (_propertyEnumerationsAllCats.TryGetValue(parameterName, out em))
            {
                return em;
            }

            // no values found => returning null
            return null;
        }

        [DataMember]
        byte[] CompressedEnumerationsAllCat { get; set; }
        [DataMember]
        byte[] CompressedEnumerationsByCat { get; set; }

        /// <summary>
        /// Only non-empty lookups are compressed; an empty one leaves its byte member null and
        /// comes back empty.
        /// </summary>
        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            if (_propertyEnumerationsAllCats != null && _propertyEnumerationsAllCats.Any())
            {
                CompressedEnumerationsAllCat = ObjectCopier.DeflateObject(_propertyEnumerationsAllCats);
            }

            if (_propertyEnumerationsByCat != null && _propertyEnumerationsByCat.Any())
            {
                CompressedEnumerationsByCat = ObjectCopier.DeflateObject(_propertyEnumerationsByCat);
            }
        }

        /// <summary>
        /// An empty or absent byte field leaves that dictionary empty after deserialization; it is
        /// created here since the constructor does not run.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // The byte member is cleared after inflating so the compressed copy is not kept next
            // to the dictionary.
            if (CompressedEnumerationsAllCat != null && CompressedEnumerationsAllCat.Length > 0)
            {
                _propertyEnumerationsAllCats = ObjectCopier.InflateObject<Dictionary<string, Dictionary<int, string>>>(CompressedEnumerationsAllCat);
                CompressedEnumerationsAllCat = null;
            }

            if (CompressedEnumerationsByCat != null && CompressedEnumerationsByCat.Length > 0)
            {
                _propertyEnumerationsByCat = ObjectCopier.InflateObject<Dictionary<string, Dictionary<string, Dictionary<int, string>>>>(CompressedEnumerationsByCat);
                CompressedEnumerationsByCat = null;
            }

            _propertyEnumerationsAllCats = _propertyEnumerationsAllCats ?? new Dictionary<string, Dictionary<int, string>>();
            _propertyEnumerationsByCat = _propertyEnumerationsByCat ?? new Dictionary<string, Dictionary<string, Dictionary<int, string>>>();
        }
    }
}
