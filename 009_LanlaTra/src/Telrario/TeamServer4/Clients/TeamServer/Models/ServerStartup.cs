/*
 * Carries the server's startup details as three strings that Newtonsoft.Json binds to the
 * "environment", "tags" and "version" keys. The fields have no initializers or checks, so each
 * stays null until a payload or a caller sets it.
 */
namespace Telrario.TeamServer4.Clients.TeamServer.Models {
    
    
    /// <summary>
    /// Server startup information
    /// </summary>
    public class ServerStartup {
        private string environmentField;
        
        /// <summary>
        /// Tags arrive as one string, not a list. This class does not split or validate it, so any
        /// separator inside is handled only by whoever reads the value.
        /// </summary>
        private string tagsField;
        
        private string versionField;
        
        /// <summary>
        /// Server environment
        /// </summary>
        [Newtonsoft.Json.JsonProperty("environment")]
        public string Environment {
            get {
                return this.environmentField;
            }
            set {
                this.environmentField = value;
            }
        }
        
        /// <summary>
        /// Startup tags
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tags")]
        public string Tags {
            get {
                return this.tagsField;
            }
            set {
                this.tagsField = value;
            }
        }
        
        /// <summary>
        /// Server version
        /// </summary>
        [Newtonsoft.Json.JsonProperty("version")]
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }
}
