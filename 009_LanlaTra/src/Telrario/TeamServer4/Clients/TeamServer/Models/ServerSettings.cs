/*
 * Root of the server settings JSON, nesting the logger, security_logger, protect and assess
 * sections. Each section has its own model class, so Newtonsoft deserializes the whole tree in one
 * call.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettings
    {
        private LogSettings logger;
        private SecurityLogger securityLogger;
        /// <summary>
        /// These field names differ from the Protect and Assess property names; only the
        /// JsonProperty keys decide the JSON names.
        /// </summary>
        private ServerSettingsProtect protectSettings;
        private ServerSettingsAssess assessSettings;

        // logger
        [JsonProperty("logger")]
        public LogSettings Logger { get => logger; set => logger = value; }

        // security_logger
        [JsonProperty("security_logger")]
        public SecurityLogger SecurityLogger { get => securityLogger; set => securityLogger = value; }

        // protect
        [JsonProperty("protect")]
        public ServerSettingsProtect Protect { get => protectSettings; set => protectSettings = value; }

        // assess
        [JsonProperty("assess")]
        public ServerSettingsAssess Assess { get => assessSettings; set => assessSettings = value; }
    }
}
