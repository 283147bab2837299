/*
 * Describes one protect rule as keyword and pattern lists that share a single definition shape,
 * plus a separate configuration object that holds only a mode.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ProtectRule
    {
        [JsonProperty("keywords")]
        public List<ProtectRuleDefinition> Keywords { get; set; }

        [JsonProperty("patterns")]
        public List<ProtectRuleDefinition> Patterns { get; set; }
    }

    public class ProtectRuleConfiguration
    {
        [JsonProperty("mode")]
        public string Mode { get; set; }
    }

    public class ProtectRuleDefinition
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        /// <summary>
        /// CaseSensitive and Score are nullable, so a definition without either key yields null
        /// rather than false or zero.
        /// </summary>
        [JsonProperty("case_sensitive")]
        public bool? CaseSensitive { get; set; }

        [JsonProperty("score")]
        public int? Score { get; set; }
    }
}
