/*
 * Maps syslog output settings nested under the security logger: endpoint address and port,
 * facility, a connection type object and five severity strings, each bound to its snake_case JSON
 * key.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class Syslog
    {
        [JsonProperty("enable")]
        public bool? Enable { get; set; }

        [JsonProperty("ip")]
        public string Ip { get; set; }

        /// <summary>
        /// Port and Facility are nullable ints, so an absent key leaves them null rather than zero.
        /// </summary>
        [JsonProperty("port")]
        public int? Port { get; set; }

        [JsonProperty("facility")]
        public int? Facility { get; set; }

        /// <summary>
        /// ConnectionType is an object with a label, not a plain string, so the JSON must carry an
        /// object under this key.
        /// </summary>
        [JsonProperty("connection_type")]
        public SyslogConnectionType ConnectionType { get; set; }

        [JsonProperty("severity_blocked")]
        public string SeverityBlocked { get; set; }

        [JsonProperty("severity_blocked_perimeter")]
        public string SeverityBlockedPerimeter { get; set; }

        [JsonProperty("severity_exploited")]
        public string SeverityExploited { get; set; }

        [JsonProperty("severity_probed")]
        public string SeverityProbed { get; set; }

        [JsonProperty("severity_probed_perimeter")]
        public string SeverityProbedPerimeter { get; set; }
    }

    public class SyslogConnectionType
    {
        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
