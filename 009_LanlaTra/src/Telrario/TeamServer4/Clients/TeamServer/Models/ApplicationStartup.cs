/*
 * Holds the startup fields of an application, each read as a JSON string under a snake_case key
 * such as session_id, so metadata and tags are plain strings here, not nested objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationStartup
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("metadata")]
        public string Metadata { get; set; }

        [JsonProperty("session_id")]
        public string SessionId { get; set; }

        [JsonProperty("session_metadata")]
        public string SessionMetadata { get; set; }

        [JsonProperty("tags")]
        public string Tags { get; set; }
    }
}
