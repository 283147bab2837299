/*
 * One raw setting from a single input: canonical name, name and string value, all required.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig
{
    public class AgentEffectiveConfigSetting
    {
        [JsonProperty("canonical_name")]
        public required string CanonicalName { get; init; }

        [JsonProperty("name")]
        public required string Name { get; init; }

        [JsonProperty("value")]
        public required string Value { get; init; }
    }
}
