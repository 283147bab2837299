using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    /// <summary>
    /// One IP filter entry. Expires is kept as decimal so a large epoch-millisecond value keeps its
    /// exact digits. For example, 1700000000000 is over the Int32 range but fits exactly here.
    /// </summary>
    public class IPFilter {

        /// <summary>
        /// Null means the key was absent. This type gives null no meaning of its own, such as
        /// "never expires".
        /// </summary>
        private decimal? expires;

        /// <summary>
        /// Gets or sets IP_Filter_Expires
        /// </summary>
        /// <remarks>
        /// Milliseconds since the epoch
        /// </remarks>
            [JsonProperty(PropertyName = "expires")]
        public decimal? Expires {
            get { return this.expires; }

            set { this.expires = value; }
        }

        private string ip;

        /// <summary>
        /// Gets or sets IP_Filter_Ip
        /// </summary>
            [JsonProperty(PropertyName = "ip")]
        public string Ip {
            get { return this.ip; }

            set { this.ip = value; }
        }

        private string name;

        /// <summary>
        /// Gets or sets IP_Filter_Name
        /// </summary>
            [JsonProperty(PropertyName = "name")]
        public string Name {
            get { return this.name; }

            set { this.name = value; }
        }

        private string uuid;

        /// <summary>
        /// Gets or sets IP_Filter_Uuid
        /// </summary>
            [JsonProperty(PropertyName = "uuid")]
        public string Uuid {
            get { return this.uuid; }

            set { this.uuid = value; }
        }
    }
}
