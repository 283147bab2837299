using DalteNo.TeamServerMessages.ServerStartup;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// The server specific configuration of alert generation.
    /// </summary>
    [DataContract]
    public class Reaction
    {
        /// <summary>
        /// Custom message that is added to the alert.
        /// </summary>
        [DataMember(Name = "message")]
        public string Message { get; set; }

        /// <summary>
        /// The level of the alert generated.
        /// </summary>
        [DataMember(Name = "level")]
        public TeamServerLogLevel Level { get; set; }

        /// <summary>
        /// The action that should be done when triggering a reaction.
        /// </summary>
        [DataMember(Name = "operation")]
        public Operation Operation { get; set; }
    }
}
