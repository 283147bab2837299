namespace Telrario.TeamServer4.Clients.TeamServer.Models {
    
    
    /// <summary>
    /// Settings for log format enhancers
    /// </summary>
    public class ServerSettingsProtectLogEnhancers {
        /// <summary>
        /// The id is a nullable decimal, so a missing or null "id" in the JSON leaves it null
        /// instead of zero.
        /// </summary>
        private System.Nullable<decimal> idField;
        
        /// <summary>
        /// This holds the query text as received; nothing in this class evaluates it.
        /// </summary>
        private string apiField;
        
        private string formatField;
        
        private string nameField;
        
        /// <summary>
        /// The level is kept as a raw string, so any value the server sends is accepted without
        /// checking.
        /// </summary>
        private string levelField;
        
        /// <summary>
        /// The type is a free-form string; an unknown type still deserializes without error.
        /// </summary>
        private string typeField;
        
        /// <summary>
        /// Formater ID
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")]
        public System.Nullable<decimal> Id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <summary>
        /// JMESPath query to evaluate
        /// </summary>
        [Newtonsoft.Json.JsonProperty("api")]
        public string Api {
            get {
                return this.apiField;
            }
            set {
                this.apiField = value;
            }
        }
        
        /// <summary>
        /// Format used to interpret the API results
        /// </summary>
        [Newtonsoft.Json.JsonProperty("format")]
        public string Format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        /// <summary>
        /// Identifying name of the formatter
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <summary>
        /// Log level examined in order to determine whether this formatter should be used
        /// </summary>
        [Newtonsoft.Json.JsonProperty("level")]
        public string Level {
            get {
                return this.levelField;
            }
            set {
                this.levelField = value;
            }
        }
        
        /// <summary>
        /// Target log type
        /// </summary>
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
    }
}
