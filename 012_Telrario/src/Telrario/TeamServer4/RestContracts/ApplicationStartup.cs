using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
{
    /// <summary>
    /// Represents an application startup configuration resource.
    /// </summary>
    public class ApplicationStartup
    {
        /// <summary>
        /// A base64 encoded string representing the code of the startup block.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// The group this startup block applies to.
        /// </summary>
        [JsonProperty("group")]
        public string Group { get; set; }

        /// <summary>
        /// Custom metadata
        /// </summary>
        [JsonProperty("metadata")]
        public string Metadata { get; set; }

        /// <summary>
        /// The session-level identifier for this application.
        /// </summary>
        [JsonProperty("session_id")]
        public string SessionId { get; set; }

        /// <summary>
        /// Custom session metadata.
        /// </summary>
        [JsonProperty("session_metadata")]
        public string SessionMetadata { get; set; }

        /// <summary>
        /// The tags that represent the application.
        /// </summary>
        [JsonProperty("tags")]
        public string Tags { get; set; }
    }
}
