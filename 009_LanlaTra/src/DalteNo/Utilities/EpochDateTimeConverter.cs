/*
 * Reads JSON integer tokens into DateTime or DateTimeOffset values, nullable or not, by turning
 * the number into a DateTime with DateTimeUtil.ConvertFromEpochTime. JsonUtil's contract resolver
 * attaches this converter to those four types.
 */
using Newtonsoft.Json;
using System;

namespace DalteNo.Utilities
{
    public partial class EpochDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?) || objectType == typeof(DateTimeOffset) || objectType == typeof(DateTimeOffset?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    // Only the nullable targets can hold a JSON null; plain DateTime or
                    // DateTimeOffset rejects it.
                    if (objectType == typeof(DateTime?) || objectType == typeof(DateTimeOffset?))
                        return null;
                    throw new JsonSerializationException($"Cannot convert null value to {objectType}");
                case JsonToken.Integer:
                    var numericValue = (long)reader.Value;
                    var numericAsDateTime = DateTimeUtil.ConvertFromEpochTime(numericValue);
                    // Unwraps Nullable<T> so that DateTimeOffset? also takes the DateTimeOffset
                    // branch below.
                    var type = !objectType.IsGenericType || objectType.GetGenericTypeDefinition() != typeof(Nullable<>)
                        ? objectType
                        : Nullable.GetUnderlyingType(objectType);

                    // The DateTimeOffset offset comes from the Kind of the converted DateTime.
                    return type == typeof(DateTimeOffset)
                        ? (object)(new DateTimeOffset(numericAsDateTime))
                        : numericAsDateTime;
            }

            // Strings, floats and every other token type end up here.
            throw new JsonSerializationException("Must be a long integer value");
        }
    }
}
