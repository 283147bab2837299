/*
 * Carries the bot blocker settings for JSON: a nullable enabled flag read from "enabled" and a
 * list of Bot entries read from "bots". Both stay null until they are set or read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
{
    public class ServerSettingsProtectRulesBotBlocker
    {
        private Boolean? enabled;
        /// <summary>
        /// Stored by reference and not copied.
        /// </summary>
        private List<Bot> bots;

        /// <summary>
        /// Gets/sets the enabled value.
        /// </summary>
        [JsonProperty("enabled")]
        public Boolean? Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }

        /// <summary>
        /// Gets/sets the bots value.
        /// </summary>
        [JsonProperty("bots")]
        public List<Bot> Bots
        {
            get { return this.bots; }
            set { this.bots = value; }
        }
    }
}
