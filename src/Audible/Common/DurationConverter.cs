using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Audible.Common
{
    /// <summary>
    /// converts API duration values that are whole numbers ( minutes ) into C#'s strongly typed TimeSpan objects this is required for the serialization/deserialization code to work
    /// </summary>
    public class DurationConverter : JsonConverter
    {
        /// <summary>
        /// This matches only TimeSpan itself, not TimeSpan?.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpan);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Json.NET reads JSON integers as long. Example: 90 becomes 1 hour 30 minutes. Floats,
            // strings and null fall through and leave existingValue unchanged.
            if (reader.ValueType == typeof(long))
            {
                return TimeSpan.FromMinutes((long)reader.Value);
            }
            else if (reader.ValueType == typeof(int))
            {
                return TimeSpan.FromMinutes((int)reader.Value);
            }
            return existingValue;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Serializing a TimeSpan through this converter always throws.
            throw new NotSupportedException();
        }
    }
}
