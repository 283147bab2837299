using DalteNo.TeamServerMessages.AppCreate;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Serialization object to handle a Create App request
    /// </summary>
    [DataContract]
    public class AppCreateRequestJson 
    {
        /// <summary>
        /// comma separated group names string
        /// </summary>
        [DataMember(Name = "group")]
        public string Group { get; set; }

        /// <summary>
        /// short code for the application
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        /// <summary>
        /// comma separated values of an application's team server tags
        /// </summary>
        [DataMember(Name = "tags")]
        public string Tags { get; set; }

        /// <summary>
        /// metadata to store with the TeamServer application
        /// </summary>
        [DataMember(Name = "metadata")]
        public string Metadata { get; set; }

        /// <summary>
        /// The session metadata id to be assigned to the application
        /// </summary>
        [DataMember(Name = "session_id")]
        public string SessionId { get; set; }

        /// <summary>
        /// metadata about the local session that is sent as a part of the creation
        /// </summary>
        [DataMember(Name = "session_metadata")]
        public string SessionMetadata { get; set; }

        /// <summary>
        /// Unlike the string fields above, this is a nested object. Null leaves the instrumentation
        /// settings out of the request.
        /// </summary>
        [DataMember(Name = "instrumentation")]
        public AppCreateInstrumentationSettings Instrumentation { get; set; }
    }
}
