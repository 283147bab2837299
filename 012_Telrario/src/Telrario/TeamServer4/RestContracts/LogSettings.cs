/*
 * Holds a logger's level and path as two strings mapped to the JSON keys "level" and "path", and
 * ServerSettings embeds it under "logger". Neither value is checked here, so any string passes
 * through unchanged.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    public class LogSettings {

        private string level;

        /// <summary>
        /// Gets or sets Log_Settings_Level
        /// </summary>
            [JsonProperty(PropertyName = "level")]
        public string Level {
            get { return this.level; }

            set { this.level = value; }
        }

        private string path;

        /// <summary>
        /// Gets or sets Log_Settings_Path
        /// </summary>
            [JsonProperty(PropertyName = "path")]
        public string Path {
            get { return this.path; }

            set { this.path = value; }
        }
    }
}
