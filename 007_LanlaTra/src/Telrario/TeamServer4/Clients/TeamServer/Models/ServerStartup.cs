/*
 * Holds the startup details of a server as JSON: environment, tags and version, each a string
 * stored and returned unchanged.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerStartup
    {
        private string _environment;
        private string _tags;
        private string _version;

        [JsonProperty(PropertyName = "environment")]
        public string Environment
        {
            get { return this._environment; }
            set { this._environment = value; }
        }

        /// <summary>
        /// Tags is one string, not a list, so splitting several tags apart is left to callers.
        /// </summary>
        [JsonProperty(PropertyName = "tags")]
        public string Tags
        {
            get { return this._tags; }
            set { this._tags = value; }
        }

        [JsonProperty(PropertyName = "version")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
    }
}
