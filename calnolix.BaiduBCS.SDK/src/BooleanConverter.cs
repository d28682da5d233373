/*
 * Json.NET converter that writes booleans as strings and reads them back leniently through the
 * ToBoolean helper.
 */
using System;
using Newtonsoft.Json;

namespace calnolix.BaiduBCS.SDK
{
    public class BooleanConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes bool.ToString's "True" or "False", which ReadJson parses back.
            writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // "1" reads as true, "true"/"false" parse in any casing, and any other text falls back
            // to false.
            return reader.Value.ToString().ToBoolean(false);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }
    }
}
