/*
 * Maps a logger section's level and path from JSON, both kept as plain strings.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class LogSettings
    {
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }
    }
}
