/*
 * Maps a telemetry record: agent version, application identity, the HTTP request it concerns, a
 * name and a results map. TelemetryApplication and TelemetryHttpRequest are nested objects read
 * from the application and http_request keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class Telemetry
    {
        [JsonProperty("agent_version")]
        public string AgentVersion { get; set; }

        [JsonProperty("application")]
        public TelemetryApplication Application { get; set; }

        [JsonProperty("http_request")]
        public TelemetryHttpRequest HttpRequest { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Results, headers and parameters are all string-to-string maps, so each key holds one
        /// text value, and a repeated header or parameter name cannot keep several values.
        /// </summary>
        [JsonProperty("results")]
        public Dictionary<string, string> Results { get; set; }
    }

    public class TelemetryApplication
    {
        [JsonProperty("app_language")]
        public string AppLanguage { get; set; }

        [JsonProperty("app_name")]
        public string AppName { get; set; }

        [JsonProperty("app_path")]
        public string AppPath { get; set; }
    }

    public class TelemetryHttpRequest
    {
        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }

        [JsonProperty("parameters")]
        public Dictionary<string, string> Parameters { get; set; }

        [JsonProperty("port")]
        public int? Port { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        /// <summary>
        /// QueryString keeps the raw text next to the separate Parameters map; nothing here keeps
        /// the two consistent.
        /// </summary>
        [JsonProperty("query_string")]
        public string QueryString { get; set; }

        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
