/*
 * Describes the security logger settings exchanged through the REST api: a level and a path
 * string, plus a nested Syslog object, each bound to its JSON key. ServerSettings holds one of
 * these under "security_logger".
 */
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    public class SecurityLogger {

        private string level;

        /// <summary>
        /// Gets or sets Security_Logger_Level
        /// </summary>
            [JsonProperty(PropertyName = "level")]
        public string Level {
            get { return this.level; }

            set { this.level = value; }
        }

        private string path;

        /// <summary>
        /// Gets or sets Security_Logger_Path
        /// </summary>
            [JsonProperty(PropertyName = "path")]
        public string Path {
            get { return this.path; }

            set { this.path = value; }
        }

        /// <summary>
        /// Stays null when no syslog object has been set or read, so readers must check it before
        /// using its members.
        /// </summary>
        private Syslog syslog;

        /// <summary>
        /// Gets or sets Security_Logger_Syslog
        /// </summary>
            [JsonProperty(PropertyName = "syslog")]
        public Syslog Syslog {
            get { return this.syslog; }

            set { this.syslog = value; }
        }
    }
}
