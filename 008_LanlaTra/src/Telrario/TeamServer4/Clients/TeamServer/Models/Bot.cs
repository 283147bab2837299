using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Bot rule from the server. Both flags are nullable, so null, meaning not sent, is distinct
    /// from false.
    /// </summary>
    public class Bot
    {
        private string botName = null;
        private bool? caseSensitive = null;
        private bool? startAnchor = null;

        /// <summary>
        /// Return the bot
        /// </summary>
        /// <value>Return the bot</value>
        [JsonProperty("bot")]
        public string BotName { get { return botName; } set { botName = value; } }

        /// <summary>
        /// Gets or Sets CaseSensitive
        /// </summary>
        [JsonProperty("case_sensitive")]
        public bool? CaseSensitive { get { return caseSensitive; } set { caseSensitive = value; } }

        /// <summary>
        /// Gets or Sets StartAnchor
        /// </summary>
        [JsonProperty("start_anchor")]
        public bool? StartAnchor { get { return startAnchor; } set { startAnchor = value; } }
    }
}
