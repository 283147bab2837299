using System;
using Newtonsoft.Json;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Convert between c# DateTime and Epoch timestamp
    /// </summary>
    public partial class EpochDateTimeConverter : JsonConverter
    {
        /// <summary>
        /// Override the read logic to parse as epoch
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                    // Newtonsoft reports Integer tokens as long here; an integer too large for
                    // long comes back as BigInteger, and this cast then throws.
                    var converted = DateTimeUtil.ConvertFromEpochTime((long)reader.Value);
                    var targetType = objectType;
                    // Nullable targets are unwrapped so that DateTimeOffset? also gets a
                    // DateTimeOffset rather than a DateTime.
                    if (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        targetType = Nullable.GetUnderlyingType(objectType);
                    }

                    // the target is a DateTimeOffset, convert DateTime to DateTimeOffset
                    if (targetType == typeof(DateTimeOffset))
                    {
                        // Because the DateTime is Utc, the resulting offset is zero.
                        return new DateTimeOffset(converted);
                    }

                    return converted;
                case JsonToken.Null:
                    // Only the nullable forms may hold null; a null in JSON for a plain DateTime
                    // or DateTimeOffset is an error.
                    if (objectType != typeof(Nullable<DateTime>) && objectType != typeof(Nullable<DateTimeOffset>))
                    {
                        throw new JsonSerializationException(string.Format("Cannot convert null value to {0}", objectType));
                    }
                    return null;
                default:
                    // Date strings and floats are rejected; only integer epoch milliseconds are
                    // accepted.
                    throw new JsonSerializationException("Must be a long integer value");
            }
        }

        /// <summary>
        /// Implementation of reading type
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            // Only reading is customised here; the types listed must match those handled in
            // ReadJson.
            return objectType == typeof(DateTime) ||
                   objectType == typeof(Nullable<DateTime>) ||
                   objectType == typeof(DateTimeOffset) ||
                   objectType == typeof(Nullable<DateTimeOffset>);
        }
    }
}
