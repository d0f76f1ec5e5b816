/*
 * Turns objects into JSON or XML strings and reads JSON back into objects. Every path goes through
 * the one shared settings object, so dates take the same ISO form in both directions.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Assemble.Common.Auditing
{
    public class AuditHelper
    {
        public static string ConvertObjectToXml<T>(T target, string rootNode = null)
        {
            if (target == null)
            {
                return null;
            }

            // With no root given, the name comes from an XmlRoot attribute on the runtime type,
            // not on T. Without one, it is the full type name, for example
            // Assemble.Common.Articles.ClientInfo.
            if (rootNode == null)
            {
                Type targetType = target.GetType();
                var rootNodeAttribute = Attribute.GetCustomAttribute(targetType, typeof(XmlRootAttribute)) as XmlRootAttribute;

                rootNode = rootNodeAttribute == null ? targetType.ToString() : rootNodeAttribute.ElementName;
            }

            // The XML is built from the JSON, so its element names and shape follow JSON
            // serialization. XmlSerializer attributes other than the root name have no effect on
            // it.
            var targetJson = ConvertObjectToJson(target);

            return JsonConvert.DeserializeXmlNode(targetJson, rootNode).OuterXml;
        }

        public static string ConvertObjectToJson<T>(T target)
        {
            if (target == null)
            {
                return null;
            }

            return JsonConvert.SerializeObject(target, _jsonSerializerSettings);
        }

        public static T GetTargetObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);
        }

        /// <summary>
        /// A static field initializer runs before any static member is used, so placing it after
        /// the methods is harmless.
        /// </summary>
        private static JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
        {
            Converters = new List<JsonConverter>
            {
                new IsoDateTimeConverter()
            }
        };
    }
}
