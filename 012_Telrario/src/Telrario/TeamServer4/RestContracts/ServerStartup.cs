using System;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
{
    /// <summary>
    /// Values a server reports at startup. All three are free-form strings; Tags is one string, so
    /// any list inside it is split elsewhere.
    /// </summary>
    public class ServerStartup
    {
        private String environment;
        private String tags;
        /// <summary>
        /// Version is kept as a string, not System.Version, so non-numeric forms deserialize
        /// without error.
        /// </summary>
        private String version;

        /// <summary>
        /// Gets/sets the environment value.
        /// </summary>
        [JsonProperty("environment")]
        public String Environment
        {
            get { return this.environment; }
            set { this.environment = value; }
        }

        /// <summary>
        /// Gets/sets the tags value.
        /// </summary>
        [JsonProperty("tags")]
        public String Tags
        {
            get { return this.tags; }
            set { this.tags = value; }
        }

        /// <summary>
        /// Gets/sets the version value.
        /// </summary>
        [JsonProperty("version")]
        public String Version
        {
            get { return this.version; }
            set { this.version = value; }
        }
    }
}
