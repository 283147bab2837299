/*
 * Groups a protect rule's definitions into two lists, keywords and patterns. Both lists hold
 * ProtectRuleDefinition entries, and either one stays null when its key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ProtectRule
    {
        private List<ProtectRuleDefinition> keywords;
        private List<ProtectRuleDefinition> patterns;

        // keywords
        [JsonProperty("keywords")]
        public List<ProtectRuleDefinition> Keywords { get => keywords; set => keywords = value; }

        // patterns
        [JsonProperty("patterns")]
        public List<ProtectRuleDefinition> Patterns { get => patterns; set => patterns = value; }
    }
}
