/*
 * Holds one bot entry for the server JSON, binding each property to its snake_case key through
 * Newtonsoft JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class Bot
    {
        private string botName;
        /// <summary>
        /// Both flags are nullable, so a missing key stays null and can be told apart from an
        /// explicit false.
        /// </summary>
        private bool? caseSensitive;
        private bool? startAnchor;


        // bot
        [JsonProperty("bot")]
        public string BotName { get => botName; set => botName = value; }

        // case_sensitive
        [JsonProperty("case_sensitive")]
        public bool? CaseSensitive { get => caseSensitive; set => caseSensitive = value; }

        // start_anchor
        [JsonProperty("start_anchor")]
        public bool? StartAnchor { get => startAnchor; set => startAnchor = value; }
    }
}
