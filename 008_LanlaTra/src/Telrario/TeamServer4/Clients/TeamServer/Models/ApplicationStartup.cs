/*
 * Holds six string values for application startup, bound by Newtonsoft.Json to keys that mix
 * single words with snake_case ones such as "session_id".
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationStartup
    {
        private string code;
        private string group;
        /// <summary>
        /// Metadata, SessionMetadata and Tags are plain strings, so a JSON object or array under
        /// these keys makes Newtonsoft throw instead of binding.
        /// </summary>
        private string metadata;
        private string sessionId;
        private string sessionMetadata;
        private string tags;

        [JsonProperty("code")]
        public string Code
        {
            get { return code; }
            set { code = value; }
        }

        [JsonProperty("group")]
        public string Group
        {
            get { return group; }
            set { group = value; }
        }

        [JsonProperty("metadata")]
        public string Metadata
        {
            get { return metadata; }
            set { metadata = value; }
        }

        /// <summary>
        /// The case-insensitive fallback does not ignore underscores, so a JSON key "sessionId"
        /// would leave this property null.
        /// </summary>
        [JsonProperty("session_id")]
        public string SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }

        [JsonProperty("session_metadata")]
        public string SessionMetadata
        {
            get { return sessionMetadata; }
            set { sessionMetadata = value; }
        }

        [JsonProperty("tags")]
        public string Tags
        {
            get { return tags; }
            set { tags = value; }
        }
    }
}
