/*
 * Maps the JSON settings object for an application, keyed by Newtonsoft property names, onto
 * protect, assess, exclusion and masking-policy sections plus a session id.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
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

        /// <summary>
        /// Plain string from session_id; null when the field is absent.
        /// </summary>
        [JsonProperty("session_id")]
        public string SessionId { get; set; }
    }
}
