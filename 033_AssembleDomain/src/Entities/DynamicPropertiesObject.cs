/*
 * Gives subclasses a string-keyed view over an explicit property collection and their own public
 * CLR properties. The indexer asks the PropertyCollection first, then reflects over the runtime
 * type, and finally returns an unattached empty Property named after the key. A static cache of
 * compiled getters, built once for every concrete subclass in this assembly and keyed by type and
 * property name, offers a second reflection path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Assemble.Common.Core.Utility;

namespace Assemble.Domain.Entities
{
    [Serializable]
    public class DynamicPropertiesObject
    {
        private static readonly ConcurrentDictionary<string, Func<DynamicPropertiesObject, object>> PropertyCache = CreatePropertyCache();

        private PropertyCollection _properties = new PropertyCollection();

        public PropertyCollection Properties
        {
            get { return _properties; }
            set
            {
                _properties = value;
            }
        }

        public Property this[string key]
        {
            // A Property made for a missing key is not added to Properties, so values written to
            // it are not kept.
            get
            {
                Property property;
                if (!Properties.TryGetPropertyValue(key, out property))
                {
                    property = GetProperty(key);
                }

                return property ?? new Property(key);
            }
            set
            {
                Properties[key].Value = value;
            }
        }

        public void AddPropertyToList(string propertyName, ICollection<string> nameItems)
        {
            bool addNotAssignedToName;
            // A missing or unparsable setting leaves the switch false.
            bool.TryParse(ConfigurationManagerWrapper.GetAppSetting("add-not-assigned-to-assemble-name"), out addNotAssignedToName);
            // Values that are not strings read as null here and count as blank.
            string modelVersionDataStore = Properties.FirstOrDefault(p => p.Name == "ModelVersionDataSource")?.Value as string;
            string assembleNameElement = Properties.FirstOrDefault(p => p.Name == propertyName)?.Value as string;
            if (string.IsNullOrWhiteSpace(assembleNameElement)) //-V3146
            {
                // For a blank value: source Revit with the setting true adds the placeholder;
                // source AutoCad or the setting off adds nothing.
                if (modelVersionDataStore == Datasource.AutoCad.ToString() || !addNotAssignedToName)
                {
                    return;
                }
            }

            // A null, empty or whitespace value is added as "Not Assigned".
            nameItems.Add(string.IsNullOrWhiteSpace(assembleNameElement) ? "Not Assigned" : assembleNameElement);
        }


        private Property GetProperty(string name)
        {
            // Only the first matching public instance member is used; fields, methods and unknown
            // names yield null.
            var memberInfo = GetType().GetMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            if (memberInfo.Length > 0)
            {
                var member = memberInfo[0];
                if (member.MemberType == MemberTypes.Property)
                {
                    var indexParameters = ((PropertyInfo)member).GetIndexParameters();
                    object[] index = { };
                    // For an indexed property, the name of its first index parameter is passed as
                    // the index value.
                    if (indexParameters != null && indexParameters.Count() > 0) // -V3125
                    {
                        index = new object[] { indexParameters[0].Name };
                    }

                    object value = ((PropertyInfo)member).GetValue(this, index);
                    if (value is Property)
                    {
                        return value as Property;
                    }

                    // Plain values, null included, are wrapped in a new Property carrying the
                    // requested name.
                    return new Property(name) {Value = value};
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetProperty, a null getter result returns null rather than a wrapped Property,
        /// and names absent from the cache return null.
        /// </summary>
        private Property GetPropertyCached(string name)
        {
            var key = GetPropertyKey(GetType(), name);
            if (!PropertyCache.TryGetValue(key, out var accessor))
            {
                return null;
            }

            var rawValue = accessor(this);
            if (rawValue == null)
            {
                return null;
            }

            var property = rawValue as Property;
            if (property == null)
            {
                property = new Property(name);
                property.Value = rawValue;
            }

            return property;
        }

        private static ConcurrentDictionary<string, Func<DynamicPropertiesObject, object>> CreatePropertyCache()
        {
            var cache = new ConcurrentDictionary<string, Func<DynamicPropertiesObject, object>>();
            // IsAssignableFrom includes DynamicPropertiesObject itself, and inherited public
            // properties are collected per type, so a base property gets one entry for each
            // subclass.
            var derivedTypes = typeof(DynamicPropertiesObject)
                .Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(DynamicPropertiesObject).IsAssignableFrom(t));

            foreach (var type in derivedTypes)
            {
                var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
                foreach (PropertyInfo info in properties)
                {
                    var param = Expression.Parameter(typeof(DynamicPropertiesObject));
                    var indexParameters = info.GetIndexParameters();
                    // Indexed properties are skipped because the compiled getter takes no index
                    // argument.
                    if (indexParameters.Length != 0)
                    {
                        continue;
                    }

                    // Builds obj => (object)((type)obj).Property, casting the base parameter down
                    // to the concrete type and boxing value types.
                    var lambda = Expression.Lambda<Func<DynamicPropertiesObject, object>>(
                        Expression.Convert(
                            Expression.Property(Expression.Convert(param, type), info),
                            typeof(object)),
                        param);

                    cache[GetPropertyKey(type, info.Name)] = lambda.Compile();
                }
            }

            return cache;
        }

        /// <summary>
        /// Uses the simple type name: a type named Widget with property Name gives Widget|Name.
        /// </summary>
        private static string GetPropertyKey(System.Type type, string name)
        {
            return type.Name + "|" + name;
        }
    }
}
