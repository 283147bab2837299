using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
{
    /// <summary>
    /// Represents an assess rule.
    /// </summary>
    public class AssessRule
    {
        /// <summary>
        /// Whether assess is enabled for this rule.
        /// </summary>
        [JsonProperty("enable")]
        public bool? Enable { get; set; }
    }
}
