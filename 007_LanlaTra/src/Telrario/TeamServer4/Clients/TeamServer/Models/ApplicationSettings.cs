/*
 * Holds an application's protect, assess, exclusions and sensitive-data masking settings plus a
 * session id, each read from and written to JSON under the snake_case name in its attribute.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationSettings
    {
        [JsonProperty("protect")]
        public ApplicationSettingsProtect Protect { get; set; }

        [JsonProperty("assess")]
        public ApplicationSettingsAssess Assess { get; set; }

        [JsonProperty("exclusions")]
        public ApplicationSettingsExclusions Exclusions { get; set; }

        [JsonProperty("sensitive_data_masking_policy")]
        public SensitiveDataPolicy SensitiveDataMaskingPolicy { get; set; }

        [JsonProperty("session_id")]
        public string SessionId { get; set; }
    }
}
