/*
 * Holds the logger level and path as plain strings under the level and path keys, with no
 * validation or defaults.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class LogSettings
    {
        private string level;
        private string path;

        // level
        [JsonProperty("level")]
        public string Level { get => level; set => level = value; }

        // path
        [JsonProperty("path")]
        public string Path { get => path; set => path = value; }
    }
}
