/*
 * Describes one keyword or pattern entry of a protect rule, with an id, value text, optional case
 * sensitivity and an optional integer score.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ProtectRuleDefinition
    {
        private string id;
        /// <summary>
        /// Because this field is named value, the Value setter has to write this.value to get past
        /// the setter's implicit parameter.
        /// </summary>
        private string value;
        private bool? caseSensitive;
        private int? score;

        // id
        [JsonProperty("id")]
        public string Id { get => id; set => id = value; }

        // value
        [JsonProperty("value")]
        public string Value { get => value; set => this.value = value; }

        // case_sensitive
        [JsonProperty("case_sensitive")]
        public bool? CaseSensitive { get => caseSensitive; set => caseSensitive = value; }

        // score
        [JsonProperty("score")]
        public int? Score { get => score; set => score = value; }
    }
}
