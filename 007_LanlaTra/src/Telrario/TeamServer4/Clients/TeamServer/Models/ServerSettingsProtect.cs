/*
 * Maps the protect section of server settings to and from JSON: a nullable on/off flag, one nested
 * ServerSettingsProtectRules object and a list of ServerSettingsProtectLogEnhancers entries, each
 * a plain get/set with no checks.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettingsProtect
    {
        private bool? _enable;
        private ServerSettingsProtectRules _rules;
        private List<ServerSettingsProtectLogEnhancers> _logEnhancers;

        /// <summary>
        /// Nullable, so a missing "enable" key leaves null, which callers must tell apart from an
        /// explicit false.
        /// </summary>
        [JsonProperty(PropertyName = "enable")]
        public bool? Enable
        {
            get { return this._enable; }
            set { this._enable = value; }
        }

        [JsonProperty(PropertyName = "rules")]
        public ServerSettingsProtectRules Rules
        {
            get { return this._rules; }
            set { this._rules = value; }
        }

        [JsonProperty(PropertyName = "log_enhancers")]
        public List<ServerSettingsProtectLogEnhancers> LogEnhancers
        {
            get { return this._logEnhancers; }
            set { this._logEnhancers = value; }
        }
    }
}
