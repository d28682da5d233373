/*
 * Json.NET converter that stores nullable DateTime values as Unix-epoch seconds, written as
 * strings.
 */
using System;
using Newtonsoft.Json;

namespace calnolix.BaiduBCS.SDK
{
    public class JavaScriptDateTimeConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var dateTimeValue = value as DateTime?;
            // Truncates to whole UTC seconds, so 00:00:01.9 UTC on 1970-01-01 writes "1"; null
            // writes JSON null.
            writer.WriteValue(dateTimeValue == null ? null : dateTimeValue.Value.ToJavaScriptSecondsDateTime().ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Text that fails ToInt64 becomes 0, which yields the epoch in UTC.
            return (reader.Value == null ? new Nullable<DateTime>() : reader.Value.ToString().ToInt64().JavaScriptLongSecondsToDateTime(DateTimeKind.Utc));
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime?);
        }
    }
}
