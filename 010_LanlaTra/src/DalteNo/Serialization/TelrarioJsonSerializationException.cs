using Newtonsoft.Json;
using System;

namespace DalteNo.Serialization
{
    /// <summary>
    /// Exception class for Json Deserialization errors because this class is in DalteNo and Data is not.
    /// </summary>
    public class TelrarioJsonSerializationException : JsonSerializationException
    {
        /// <summary>
        /// Lets code in Common report JSON deserialization errors with its own type while still
        /// being a JsonSerializationException.
        /// </summary>
        public TelrarioJsonSerializationException(string message) : base(message)
        {
        }
    }
}
