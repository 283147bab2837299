using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Protect rule made of keyword and pattern definitions, both lists nullable.
    /// </summary>
    public class ProtectRule
    {
        private List<ProtectRuleDefinition> keywords = null;
        private List<ProtectRuleDefinition> patterns = null;

        /// <summary>
        /// Return the keywords
        /// </summary>
        /// <value>Return the keywords</value>
        [JsonProperty("keywords")]
        public List<ProtectRuleDefinition> Keywords { get { return keywords; } set { keywords = value; } }

        /// <summary>
        /// Return the patterns
        /// </summary>
        /// <value>Return the patterns</value>
        [JsonProperty("patterns")]
        public List<ProtectRuleDefinition> Patterns { get { return patterns; } set { patterns = value; } }
    }
}
