/*
 * Maps the bot_blocker part of the protect rules: a nullable enabled flag and a list of Bot
 * entries, both plain get/set with no checks, so either may be null after deserialization.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Telrario.TeamServer.Clients.TeamServer.Models;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettingsProtectRulesBotBlocker
    {
        private bool? _enabled;
        private List<Bot> _bots;

        [JsonProperty(PropertyName = "enabled")]
        public bool? Enabled
        {
            get { return this._enabled; }
            set { this._enabled = value; }
        }

        [JsonProperty(PropertyName = "bots")]
        public List<Bot> Bots
        {
            get { return this._bots; }
            set { this._bots = value; }
        }
    }
}
