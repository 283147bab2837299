#if !NETCOREAPP3_1
namespace DalteNo.Serialization
{
    using DalteNo.Policy.Dataflow;
    using Newtonsoft.Json;
    using System;

    /// <inheritdoc />
    /// <summary>
    /// Custom JsonConverter for the EventTag type.
    /// We couldn't use the default "StringEnumConverter" because "EventTag" is actually a "struct"
    /// </summary>
    public class EventTagJsonConverter : JsonConverter
    {
        /// <inheritdoc />
        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>
        /// <c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(EventTag) || objectType == typeof(EventTag?);
        }

        /// <inheritdoc />
        /// <summary>
        /// Reads the json.
        /// </summary>
        /// <param name="reader">The <see cref="T:Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>
        /// The object value.
        /// </returns>
        /// <exception cref="JsonSerializationException"></exception>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                        JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    if (objectType == typeof(EventTag?))
                    {
                        return null;
                    }

                    throw new JsonSerializationException($"Cannot convert null value to {typeof(EventTag)}");

                case JsonToken.String:
                    return EventTagStringConverter.GetEventTagFromString((string) reader.Value);

                default:
                    throw new JsonSerializationException($"Cannot convert value '{reader.Value}' to {typeof(EventTag)}");
            }
        }
    }
}
#endif
