/*
 * Holds the exclusion lists of an application's settings by mapping the JSON keys code, input and
 * url onto three typed lists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationSettingsExclusions
    {
        [JsonProperty("code")]
        public List<CodeExclusion> Code { get; set; }

        [JsonProperty("input")]
        public List<InputExclusion> Input { get; set; }

        [JsonProperty("url")]
        public List<UrlExclusion> Url { get; set; }
    }
}
