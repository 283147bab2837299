using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.RestContracts
{
    /// <summary>
    /// Each list stays null when its key is absent from the JSON, so callers must tell a missing
    /// list apart from an empty one.
    /// </summary>
    public class ApplicationSettingsExclusions
    {
        /// <summary>
        /// Source code-based rule exclusion configuration.
        /// </summary>
        [JsonProperty("code")]
        public List<CodeExclusion> Code { get; set; }

        /// <summary>
        /// Input-based rule exclusion configuration.
        /// </summary>
        [JsonProperty("input")]
        public List<InputExclusion> Input { get; set; }

        /// <summary>
        /// Endpoint-based rule exclusion configuration.
        /// </summary>
        [JsonProperty("url")]
        public List<UrlExclusion> Url { get; set; }
    }
}
