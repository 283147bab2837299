using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Sampling settings. Every field is nullable so that an omitted value is distinguishable from
    /// zero or false.
    /// </summary>
    public class ServerSettingsAssessSampling
    {
        private bool? enable = null;
        private int? baseline = null;
        private int? requestFrequency = null;
        private int? responseFrequency = null;
        /// <summary>
        /// WindowMs is decimal, unlike the int counts, so that any JSON number deserializes.
        /// </summary>
        private decimal? windowMs = null;

        /// <summary>
        /// Return the enable
        /// </summary>
        /// <value>Return the enable</value>
        [JsonProperty("enable")]
        public bool? Enable { get { return enable; } set { enable = value; } }

        /// <summary>
        /// Return the baseline
        /// </summary>
        /// <value>Return the baseline</value>
        [JsonProperty("baseline")]
        public int? Baseline { get { return baseline; } set { baseline = value; } }

        /// <summary>
        /// Return the requestFrequency
        /// </summary>
        /// <value>Return the requestFrequency</value>
        [JsonProperty("request_frequency")]
        public int? RequestFrequency { get { return requestFrequency; } set { requestFrequency = value; } }

        /// <summary>
        /// Return the responseFrequency
        /// </summary>
        /// <value>Return the responseFrequency</value>
        [JsonProperty("response_frequency")]
        public int? ResponseFrequency { get { return responseFrequency; } set { responseFrequency = value; } }

        /// <summary>
        /// Return the windowMs
        /// </summary>
        /// <value>Return the windowMs</value>
        [JsonProperty("window_ms")]
        public decimal? WindowMs { get { return windowMs; } set { windowMs = value; } }
    }

}
