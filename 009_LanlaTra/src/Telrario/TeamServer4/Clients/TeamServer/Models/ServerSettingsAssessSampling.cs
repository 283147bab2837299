/*
 * Holds the sampling block of the assess settings: an enable flag, a baseline, request and
 * response frequencies as nullable ints, and a window length. Each maps to its snake_case key, and
 * a missing key leaves the value null.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettingsAssessSampling
    {
        private bool? enable;
        private int? baseline;
        private int? requestFrequency;
        private int? responseFrequency;
        /// <summary>
        /// The window is a nullable decimal, unlike the int fields, so a fractional millisecond
        /// count deserializes.
        /// </summary>
        private decimal? windowMs;

        // sampling.enable
        [JsonProperty("enable")]
        public bool? Enable { get => enable; set => enable = value; }

        // sampling.baseline
        [JsonProperty("baseline")]
        public int? Baseline { get => baseline; set => baseline = value; }

        // sampling.request_frequency
        [JsonProperty("request_frequency")]
        public int? RequestFrequency { get => requestFrequency; set => requestFrequency = value; }

        // sampling.response_frequency
        [JsonProperty("response_frequency")]
        public int? ResponseFrequency { get => responseFrequency; set => responseFrequency = value; }

        // sampling.window_ms
        [JsonProperty("window_ms")]
        public decimal? WindowMs { get => windowMs; set => windowMs = value; }
    }
}
