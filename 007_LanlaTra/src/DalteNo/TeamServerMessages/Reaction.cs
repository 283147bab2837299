using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// A dynamic UI interaction with the user originating from Team Server.
    /// </summary>
    [DataContract]
    public class Reaction
    {
        /// <summary>
        /// This type has no Equals override, so reactions compare by reference.
        /// </summary>
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "level")]
        public LogLevel Level { get; set; }

        /// <summary>
        /// Level and Operation are enums that carry their serialized form, so the server's values
        /// must match their members.
        /// </summary>
        [DataMember(Name = "operation")]
        public Operation Operation { get; set; }
    }
}
