using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Agent log settings; level and path are kept as raw strings.
    /// </summary>
    public class LogSettings
    {
        private string level = null;
        private string path = null;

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
    }

}
