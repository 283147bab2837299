namespace Telrario.TeamServer4.Clients.TeamServer.Models {
    
    
    /// <summary>
    /// List of bots to block if found
    /// </summary>
    public class ServerSettingsProtectRulesBotBlocker {
        /// <summary>
        /// This is nullable, so three states exist: true, false, and null when "enabled" is
        /// missing. Callers must pick a default for null.
        /// </summary>
        private System.Nullable<bool> enabledField;
        
        /// <summary>
        /// This stays null when "bots" is missing. An empty list means no bots are listed at all.
        /// </summary>
        private System.Collections.Generic.List<Bot> botsField;
        
        /// <summary>
        /// Enable or disable bot blocking
        /// </summary>
        [Newtonsoft.Json.JsonProperty("enabled")]
        public System.Nullable<bool> Enabled {
            get {
                return this.enabledField;
            }
            set {
                this.enabledField = value;
            }
        }
        
        /// <summary>
        /// List of bots to block, and their response codes
        /// </summary>
        [Newtonsoft.Json.JsonProperty("bots")]
        public System.Collections.Generic.List<Bot> Bots {
            get {
                return this.botsField;
            }
            set {
                this.botsField = value;
            }
        }
    }
}
