/*
 * Groups an agent's effective configuration for upload: the resolved values with their sources,
 * plus the raw settings from each input, namely configuration files, environment variables, the
 * command line and the management UI.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig
{
    public class AgentEffectiveConfigData
    {
        [JsonProperty("status")]
        public required string Status { get; init; }
        
        [JsonProperty("effective_config")]
        public required IReadOnlyCollection<AgentEffectiveConfigValue> EffectiveConfig { get; init; }

        [JsonProperty("user_configuration_file")]
        public required IReadOnlyCollection<AgentEffectiveConfigFile> UserConfigurationFiles { get; init; }
        
        [JsonProperty("environment_variable")]
        public required IReadOnlyCollection<AgentEffectiveConfigSetting> EnvironmentVariables { get; init; }

        /// <summary>
        /// The only collection here not marked required, so an object initializer may omit it and
        /// it then stays null.
        /// </summary>
        [JsonProperty("command_line")]
        public IReadOnlyCollection<AgentEffectiveConfigSetting> CommandLineArguments { get; init; }

        /// <summary>
        /// Settings supplied through the management UI. The wire name is telrario_ui.
        /// </summary>
        [JsonProperty("telrario_ui")]
        public required IReadOnlyCollection<AgentEffectiveConfigSetting> TelrarioUiProperties { get; init; }
    }
}
