/*
 * Writes dates using a format string given by the caller, marking each plain DateTime as UTC
 * first; every other value goes straight to the base ISO converter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Assemble.Public.Data.Converters
{
    public class DateFormatConverter : IsoDateTimeConverter
    {
        public DateFormatConverter(string format)
        {
            DateTimeFormat = format;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime)
            {
                DateTime dateTime = (DateTime)value;
                // SpecifyKind only relabels the kind and does not shift the clock time, so a local
                // 14:00 is written as 14:00 UTC.
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                base.WriteJson(writer, dateTime, serializer);
            }
            else
            {
                base.WriteJson(writer, value, serializer);
            }
        }
    }

}
