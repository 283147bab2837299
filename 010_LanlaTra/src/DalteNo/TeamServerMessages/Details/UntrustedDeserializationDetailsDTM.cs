/*
 * Serializable record holding the user input, a flag for whether it was a command, and the
 * deserializer's name as plain text.
 */
using System.Runtime.Serialization;

using DalteNo.TeamServerMessages.ApplicationActivity;

namespace DalteNo.TeamServerMessages.Details
{
    /// <summary>
    /// As a record, two instances compare equal when all three property values match.
    /// </summary>
    [DataContract]
    public record UntrustedDeserializationDetailsDTM
    {
        [DataMember(Name = "input")]
        public UserInputDTM Input { get; set; }

        [DataMember(Name = "isCommand")]
        public bool IsCommand { get; set; }

        [DataMember(Name = "deserializer")]
        public string Deserializer { get; set; }
    }
}
