/*
 * Carries three exclusion lists, code, input and url, which Newtonsoft.Json reads from and writes
 * to the matching JSON keys, with plain get/set and no logic of its own.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationSettingsExclusions
    {
        /// <summary>
        /// Each list stays null when its key is missing from the JSON, so callers must check before
        /// iterating.
        /// </summary>
        private List<CodeExclusion> code;
        private List<InputExclusion> input;
        private List<UrlExclusion> url;

        [JsonProperty("code")]
        public List<CodeExclusion> Code
        {
            get { return code; }
            set { code = value; }
        }

        [JsonProperty("input")]
        public List<InputExclusion> Input
        {
            get { return input; }
            set { input = value; }
        }

        [JsonProperty("url")]
        public List<UrlExclusion> Url
        {
            get { return url; }
            set { url = value; }
        }
    }
}
