using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Request object for /api/ng/applications/create.
    /// </summary>
    [DataContract]
    public class AppCreateRequestJson
    {
        /// <summary>
        /// App group name, not to be confused with "application group" which refers to
        /// environments, versions and nodes in the TS.
        /// </summary>
        [DataMember(Name = "group")]
        public string Group { get; set; }

        /// <summary>
        /// The app code.
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Comma-delimited list of tags.
        /// </summary>
        [DataMember(Name = "tags")]
        public string Tags { get; set; }

        /// <summary>
        /// Comma-delimited k/v sets.
        /// </summary>
        [DataMember(Name = "metadata")]
        public string Metadata { get; set; }

        /// <summary>
        /// A session ID string.
        /// </summary>
        [DataMember(Name = "session_id")]
        public string SessionId { get; set; }

        /// <summary>
        /// Same as <see cref="Metadata"/> but applies to the session.
        /// </summary>
        [DataMember(Name = "session_metadata")]
        public string SessionMetadata { get; set; }

        /// <summary>
        /// Used to explicitly enable or disable protect mode.
        /// </summary>
        [DataMember(Name = "instrumentation")]
        public AppCreateInstrumentationSettings Instrumentation { get; set; }
    }

    /// <summary>
    /// Explicit override to enable/disable an agent via REST during app create.
    /// </summary>
    [DataContract]
    public class AppCreateInstrumentationSettings
    {
        /// <summary>
        /// The protect override settings, serialized under the name "protect".
        /// </summary>
        [DataMember(Name = "protect")]
        public AppCreateInstrumentationProtectSettings Protect { get; set; }
    }

    /// <summary>
    /// The explicit override toggle.
    /// </summary>
    [DataContract]
    public class AppCreateInstrumentationProtectSettings
    {
        /// <summary>
        /// Set to true or false to either explicit enable or disable protect, respectively.
        /// Setting this value to false will only allow the agent to operate in assess mode.
        /// </summary>
        [DataMember(Name = "enable")]
        public bool? Enable { get; set; }
    }
}
