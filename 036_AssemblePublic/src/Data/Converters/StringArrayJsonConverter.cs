/*
 * Newtonsoft converter for string lists. It writes them as a plain JSON array. It reads either a
 * real array or a string token that holds serialized array JSON, and it returns null for other
 * tokens or any parse failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Assemble.Public.Data.Converters
{
    public class StringArrayJsonConverter : JsonConverter<IList<string>>
    {
        public override void WriteJson(JsonWriter writer, IList<string> value, JsonSerializer serializer)
        {
            // A null list is written as JSON null, not as an empty array.
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartArray();
            foreach (var item in value)
            {
                writer.WriteValue(item);
            }
            writer.WriteEndArray();
        }

        public override IList<string> ReadJson(JsonReader reader, Type objectType, IList<string> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                // String value contains a serialized array
                if (reader.TokenType == JsonToken.String)
                {
                    var jsonString = reader.Value?.ToString().Trim();
                    if (!string.IsNullOrEmpty(jsonString))
                    {
                        // Example: the string value ["a","b"] yields a list of a and b. A blank
                        // string, or the embedded literal null, yields an empty list instead of
                        // null.
                        var deserialized = JsonConvert.DeserializeObject<List<string>>(jsonString);
                        return deserialized ?? new List<string>();
                    }
                    return new List<string>();
                }

                // Standard string array
                if (reader.TokenType == JsonToken.StartArray)
                {
                    var jArray = JArray.Load(reader);
                    return jArray.ToObject<List<string>>();
                }

                // Any other token, including a JSON null or a number, reads as null.
                return null;
            }
            catch (Exception)
            {
                // Any exception while parsing, such as malformed embedded JSON, is swallowed and
                // read as null instead of propagating.
                return null;
            }
        }
    }
}
