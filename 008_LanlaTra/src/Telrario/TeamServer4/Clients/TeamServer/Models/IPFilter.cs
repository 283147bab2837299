using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// One blocked address entry from the server. Every field is nullable.
    /// </summary>
    public class IPFilter
    {
        /// <summary>
        /// Expires is decimal so that any JSON number deserializes without loss; null means the
        /// server sent no value.
        /// </summary>
        private decimal? expires = null;
        private string ip = null;
        private string name = null;
        private string uuid = null;

        /// <summary>
        /// Return the expires
        /// </summary>
        /// <value>Return the expires</value>
        [JsonProperty("expires")]
        public decimal? Expires { get { return expires; } set { expires = value; } }

        /// <summary>
        /// Return the ip
        /// </summary>
        /// <value>Return the ip</value>
        [JsonProperty("ip")]
        public string Ip { get { return ip; } set { ip = value; } }

        /// <summary>
        /// Return the name
        /// </summary>
        /// <value>Return the name</value>
        [JsonProperty("name")]
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Return the uuid
        /// </summary>
        /// <value>Return the uuid</value>
        [JsonProperty("uuid")]
        public string Uuid { get { return uuid; } set { uuid = value; } }
    }
}
