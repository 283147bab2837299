/*
 * Describes one custom assess rule as a flat JSON object: a uuid, an api string, and string lists
 * for tags and rules. ServerSettingsAssess uses it as the element type of both its sanitizers and
 * validators lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class CustomAssessRule
    {
        private string uuid;
        private string api;
        private List<string> tags;
        private List<string> rules;

        // uuid
        [JsonProperty("uuid")]
        public string Uuid { get => uuid; set => uuid = value; }

        // api
        [JsonProperty("api")]
        public string Api { get => api; set => api = value; }

        // tags
        [JsonProperty("tags")]
        public List<string> Tags { get => tags; set => tags = value; }

        // rules
        [JsonProperty("rules")]
        public List<string> Rules { get => rules; set => rules = value; }
    }
}
