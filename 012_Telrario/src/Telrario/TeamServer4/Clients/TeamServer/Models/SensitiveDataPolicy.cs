/*
 * Maps the sensitive data policy: a nullable flag for masking HTTP bodies and a list of rules,
 * each an id with its keyword strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class SensitiveDataPolicy
    {
        [JsonProperty("mask_http_body")]
        public bool? MaskHttpBody { get; set; }

        [JsonProperty("rules")]
        public List<SensitiveDataRule> Rules { get; set; }
    }

    public class SensitiveDataRule
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("keywords")]
        public List<string> Keywords { get; set; }
    }
}
