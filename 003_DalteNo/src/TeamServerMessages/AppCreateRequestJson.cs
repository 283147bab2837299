using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// The json payload for an application create operation
    /// </summary>
    [DataContract]
    public class AppCreateRequestJson
    {
        /// <summary>
        /// Group to place the application in (e.g. avengers.bigX.lateral)
        /// </summary>
        [DataMember(Name = "group")]
        public string Group { get; set; }

        /// <summary>
        /// Application being protected
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Tags to place on the resultant application (comma separated)
        /// </summary>
        [DataMember(Name = "tags")]
        public string Tags { get; set; }

        /// <summary>
        /// Serialized with the snake_case names the server expects; renaming a DataMember changes
        /// the wire format.
        /// </summary>
        [DataMember(Name = "metadata")]
        public string Metadata { get; set; }

        [DataMember(Name = "session_id")]
        public string SessionId { get; set; }

        [DataMember(Name = "session_metadata")]
        public string SessionMetadata { get; set; }
    }
}
