/*
 * Carries the same level and path keys as LogSettings, plus an optional nested Syslog block read
 * from the syslog key.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class SecurityLogger
    {
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("syslog")]
        public Syslog Syslog { get; set; }
    }
}
