using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Security logger settings: level and path strings plus optional syslog settings that may be
    /// null.
    /// </summary>
    public class SecurityLogger
    {
        private string level = null;
        private string path = null;
        private Syslog syslog = null;

        /// <summary>
        /// Return the level
        /// </summary>
        /// <value>Return the level</value>
        [JsonProperty("level")]
        public string Level { get { return level; } set { level = value; } }

        /// <summary>
        /// Return the path
        /// </summary>
        /// <value>Return the path</value>
        [JsonProperty("path")]
        public string Path { get { return path; } set { path = value; } }

        /// <summary>
        /// Return the syslog
        /// </summary>
        /// <value>Return the syslog</value>
        [JsonProperty("syslog")]
        public Syslog Syslog { get { return syslog; } set { syslog = value; } }
    }

}
