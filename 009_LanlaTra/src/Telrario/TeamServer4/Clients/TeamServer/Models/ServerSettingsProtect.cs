/*
 * Holds the protect section: an enable flag, a ServerSettingsProtectRules object under rules, and
 * a list of log enhancer entries under log_enhancers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettingsProtect
    {
        private bool? enable;
        private ServerSettingsProtectRules rules;
        /// <summary>
        /// Each element is a ServerSettingsProtectLogEnhancers, and a missing key leaves the list
        /// null rather than empty.
        /// </summary>
        private List<ServerSettingsProtectLogEnhancers> logEnhancers;

        // enable
        [JsonProperty("enable")]
        public bool? Enable { get => enable; set => enable = value; }

        // rules
        [JsonProperty("rules")]
        public ServerSettingsProtectRules Rules { get => rules; set => rules = value; }

        // log_enhancers
        [JsonProperty("log_enhancers")]
        public List<ServerSettingsProtectLogEnhancers> LogEnhancers { get => logEnhancers; set => logEnhancers = value; }
    }
}
