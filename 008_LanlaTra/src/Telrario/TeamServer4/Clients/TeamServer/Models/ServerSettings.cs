using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Root of the server settings document. Any section the server omits stays null, so callers
    /// null-check each one.
    /// </summary>
    public class ServerSettings
    {
        private LogSettings logger = null;
        private SecurityLogger securityLogger = null;
        private ServerSettingsProtect protect = null;
        private ServerSettingsAssess assess = null;

        /// <summary>
        /// Gets or Sets Logger
        /// </summary>
        [JsonProperty("logger")]
        public LogSettings Logger { get { return logger; } set { logger = value; } }

        /// <summary>
        /// Gets or Sets SecurityLogger
        /// </summary>
        [JsonProperty("security_logger")]
        public SecurityLogger SecurityLogger { get { return securityLogger; } set { securityLogger = value; } }

        /// <summary>
        /// Gets or Sets Protect
        /// </summary>
        [JsonProperty("protect")]
        public ServerSettingsProtect Protect { get { return protect; } set { protect = value; } }

        /// <summary>
        /// Gets or Sets Assess
        /// </summary>
        [JsonProperty("assess")]
        public ServerSettingsAssess Assess { get { return assess; } set { assess = value; } }
    }

}
