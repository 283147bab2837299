/*
 * Carries one protect rule mode as a raw string under the JSON key mode.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ProtectRuleConfiguration
    {
        private string mode;

        // mode
        [JsonProperty("mode")]
        public string Mode { get => mode; set => mode = value; }
    }
}
