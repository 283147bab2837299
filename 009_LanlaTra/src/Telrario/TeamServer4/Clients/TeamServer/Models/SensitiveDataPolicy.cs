/*
 * Holds whether HTTP bodies are masked, plus a list of sensitive data rules, each an id with
 * keywords. A null mask_http_body means the key was absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class SensitiveDataPolicy
    {
        private bool? maskHttpBody;
        private List<SensitiveDataRule> rules;

        // mask_http_body
        [JsonProperty("mask_http_body")]
        public bool? MaskHttpBody { get => maskHttpBody; set => maskHttpBody = value; }

        // rules
        [JsonProperty("rules")]
        public List<SensitiveDataRule> Rules { get => rules; set => rules = value; }
    }
}
