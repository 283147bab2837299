/*
 * Lets Json.NET read integer epoch timestamps into DateTime and DateTimeOffset members, nullable
 * or not. CanConvert claims those four types. ReadJson turns a null token into null only for the
 * nullable forms, and passes an integer token to DateTimeUtil.ConvertFromEpochTime, wrapping the
 * result as a DateTimeOffset when the target asks for one.
 */
using Newtonsoft.Json;
using System;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Converts Epoch DateTime to string
    /// </summary>
    public class EpochDateTimeConverter : JsonConverter
    {
        /// <summary>
        /// Sees if we're converting a datetime.
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?) || objectType == typeof(DateTimeOffset) || objectType == typeof(DateTimeOffset?);
        }

        /// <summary>
        /// Reads JSON.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                // A null token is accepted only for DateTime? and DateTimeOffset?; a non-nullable
                // target gets an exception rather than a default value.
                if (objectType != typeof(DateTime?))
                {
                    if (objectType != typeof(DateTimeOffset?))
                    {
                        throw new JsonSerializationException(string.Format("Cannot convert null value to {0}", objectType));
                    }

                    return null;
                }

                return null;
            }

            if (reader.TokenType == JsonToken.Integer)
            {
                var value = DateTimeUtil.ConvertFromEpochTime((long)reader.Value);

                // Unwraps Nullable<> so that DateTimeOffset? is handled like DateTimeOffset; the
                // boxed result then fits either target.
                Type t = (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(Nullable<>)) ? Nullable.GetUnderlyingType(objectType) : objectType;
                if (t == typeof(DateTimeOffset))
                {
                    // The offset of the new DateTimeOffset follows the Kind of the converted
                    // DateTime.
                    return new DateTimeOffset(value);
                }

                return value;
            }

            // Strings, floats, booleans and all other token types are rejected.
            throw new JsonSerializationException("Must be a long integer value");
        }
    }
}
