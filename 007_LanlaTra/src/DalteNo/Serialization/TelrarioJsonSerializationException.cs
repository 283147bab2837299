/*
 * Defines a JsonSerializationException subtype that only passes a message to its base.
 */
namespace DalteNo.Serialization
{
    using Newtonsoft.Json;

    public class TelrarioJsonSerializationException : JsonSerializationException
    {
        public TelrarioJsonSerializationException(string message) : base(message)
        {
        }
    }
}
