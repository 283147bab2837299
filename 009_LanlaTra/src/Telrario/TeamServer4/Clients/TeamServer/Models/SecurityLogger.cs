/*
 * Repeats the level and path keys of LogSettings and adds a nested Syslog object under syslog. The
 * two classes are separate, so a change to one does not reach the other.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class SecurityLogger
    {
        private string level;
        private string path;
        private Syslog syslog;

        // level
        [JsonProperty("level")]
        public string Level { get => level; set => level = value; }

        // path
        [JsonProperty("path")]
        public string Path { get => path; set => path = value; }

        // syslog
        [JsonProperty("syslog")]
        public Syslog Syslog { get => syslog; set => syslog = value; }
    }
}
