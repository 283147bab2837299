/*
 * One user configuration file in the effective-config report: its path and the settings read from
 * it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig
{
    public class AgentEffectiveConfigFile
    {
        [JsonProperty("path")]
        public required string Path { get; init; }

        [JsonProperty("values")]
        public required IReadOnlyCollection<AgentEffectiveConfigSetting> Values { get; init; }
    }
}
