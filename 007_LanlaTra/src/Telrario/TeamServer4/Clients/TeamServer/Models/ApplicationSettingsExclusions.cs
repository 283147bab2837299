namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Application settings exclusions
    /// </summary>
    public class ApplicationSettingsExclusions
    {
        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        [JsonProperty("code")]
        public List<CodeExclusion> Code { get; set; }

        /// <summary>
        /// Gets or sets the input.
        /// </summary>
        /// <value>
        /// The input.
        /// </value>
        [JsonProperty("input")]
        public List<InputExclusion> Input { get; set; }

        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>
        /// The URL.
        /// </value>
        [JsonProperty("url")]
        public List<UrlExclusion> Url { get; set; }
    }
}
