using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Assess settings. ReportStacktraces is a raw string, not a bool, and is passed through as
    /// received.
    /// </summary>
    public class ServerSettingsAssess
    {
        private bool? enable = null;
        private ServerSettingsAssessSampling sampling = null;
        private string reportStacktraces = null;
        /// <summary>
        /// Sanitizers and validators share the CustomAssessRule shape and stay null when absent.
        /// </summary>
        private List<CustomAssessRule> sanitizers = null;
        private List<CustomAssessRule> validators = null;

        /// <summary>
        /// Return the enable
        /// </summary>
        /// <value>Return the enable</value>
        [JsonProperty("enable")]
        public bool? Enable { get { return enable; } set { enable = value; } }

        /// <summary>
        /// Return the sampling
        /// </summary>
        /// <value>Return the sampling</value>
        [JsonProperty("sampling")]
        public ServerSettingsAssessSampling Sampling { get { return sampling; } set { sampling = value; } }

        /// <summary>
        /// Return the reportStacktraces
        /// </summary>
        /// <value>Return the reportStacktraces</value>
        [JsonProperty("report_stacktraces")]
        public string ReportStacktraces { get { return reportStacktraces; } set { reportStacktraces = value; } }

        /// <summary>
        /// Return the sanitizers
        /// </summary>
        /// <value>Return the sanitizers</value>
        [JsonProperty("sanitizers")]
        public List<CustomAssessRule> Sanitizers { get { return sanitizers; } set { sanitizers = value; } }

        /// <summary>
        /// Gets or Sets Validators
        /// </summary>
        [JsonProperty("validators")]
        public List<CustomAssessRule> Validators { get { return validators; } set { validators = value; } }
    }

}
