using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Protect rule setting holding only a mode string.
    /// </summary>
    public class ProtectRuleConfiguration
    {
        private string mode = null;

        /// <summary>
        /// Return the mode
        /// </summary>
        /// <value>Return the mode</value>
        [JsonProperty("mode")]
        public string Mode { get { return mode; } set { mode = value; } }
    }

}
