/*
 * Holds the assess section: an enable flag, nested sampling settings, a stack trace reporting
 * setting, and two lists of custom assess rules for sanitizers and validators.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettingsAssess
    {
        private bool? enable;
        private ServerSettingsAssessSampling sampling;
        /// <summary>
        /// Kept as a string rather than a flag, so the value passes through as text and nothing
        /// here checks it.
        /// </summary>
        private string reportStacktraces;
        private List<CustomAssessRule> sanitizers;
        private List<CustomAssessRule> validators;

        [JsonProperty("enable")]
        public bool? Enable { get => enable; set => enable = value; }

        [JsonProperty("sampling")]
        public ServerSettingsAssessSampling Sampling { get => sampling; set => sampling = value; }

        [JsonProperty("report_stacktraces")]
        public string ReportStacktraces { get => reportStacktraces; set => reportStacktraces = value; }

        /// <summary>
        /// Sanitizers and validators share the CustomAssessRule shape; only the JSON key tells them
        /// apart.
        /// </summary>
        [JsonProperty("sanitizers")]
        public List<CustomAssessRule> Sanitizers { get => sanitizers; set => sanitizers = value; }

        [JsonProperty("validators")]
        public List<CustomAssessRule> Validators { get => validators; set => validators = value; }
    }
}
