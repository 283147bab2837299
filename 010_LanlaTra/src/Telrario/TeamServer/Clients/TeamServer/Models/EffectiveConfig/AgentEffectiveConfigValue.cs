/*
 * One resolved configuration value; the same fields as AgentEffectiveConfigSetting plus a required
 * Source string.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig
{
    public class AgentEffectiveConfigValue
    {
        [JsonProperty("canonical_name")]
        public required string CanonicalName { get; init; }

        [JsonProperty("name")]
        public required string Name { get; init; }

        [JsonProperty("value")]
        public required string Value { get; init; }

        [JsonProperty("source")]
        public required string Source { get; init; }
    }
}
