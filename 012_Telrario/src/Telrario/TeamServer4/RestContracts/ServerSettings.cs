using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    /// <summary>
    /// Top-level settings document. Each section is a nested object that stays null when its key is
    /// absent, so readers must null-check every level before going deeper.
    /// </summary>
    public class ServerSettings {

        private LogSettings logger;

        /// <summary>
        /// Gets or sets Log_Settings_Logger
        /// </summary>
            [JsonProperty(PropertyName = "logger")]
        public LogSettings Logger {
            get { return this.logger; }

            set { this.logger = value; }
        }

        private SecurityLogger securityLogger;

        /// <summary>
        /// Gets or sets Security_Logger_Security_Logger
        /// </summary>
            [JsonProperty(PropertyName = "security_logger")]
        public SecurityLogger SecurityLogger {
            get { return this.securityLogger; }

            set { this.securityLogger = value; }
        }

        private ServerSettingsProtect protect;

        /// <summary>
        /// Gets or sets Srvr_Settings_Prot_Checks
        /// </summary>
        /// <remarks>
        /// List of protect checks for this organization/application
        /// </remarks>
            [JsonProperty(PropertyName = "protect")]
        public ServerSettingsProtect Protect {
            get { return this.protect; }

            set { this.protect = value; }
        }

        private ServerSettingsAssess assess;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Checks
        /// </summary>
        /// <remarks>
        /// List of assess checks for this organization/application
        /// </remarks>
            [JsonProperty(PropertyName = "assess")]
        public ServerSettingsAssess Assess {
            get { return this.assess; }

            set { this.assess = value; }
        }
    }

    /// <summary>
    /// Assess section. Per the remarks, the values below take effect only once Enable is true.
    /// </summary>
    public class ServerSettingsAssess {

        private Boolean? enable;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Enabled
        /// </summary>
        /// <remarks>
        /// Returns true if the assess module is enabled. Other settings/rules will not be applied to the associated application until it is enabled
        /// </remarks>
            [JsonProperty(PropertyName = "enable")]
        public Boolean? Enable {
            get { return this.enable; }

            set { this.enable = value; }
        }

        private ServerSettingsAssessSampling sampling;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Sample_Check
        /// </summary>
        /// <remarks>
        /// If enabled, sampling will throttle requests as it approaches the specified max requests/responses per second
        /// </remarks>
            [JsonProperty(PropertyName = "sampling")]
        public ServerSettingsAssessSampling Sampling {
            get { return this.sampling; }

            set { this.sampling = value; }
        }

        /// <summary>
        /// The remarks list FIRST_ONLY, FULL and NONE, but any string is accepted here.
        /// </summary>
        private string reportStacktraces;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Stacktrc_Check
        /// </summary>
        /// <remarks>
        /// If set to `FIRST_ONLY`, only a stacktrace for the first vulnerability instance will be sent. `FULL` will send a stacktrace with every vulnerability instance. `NONE` will prevent any stacktraces from being reported
        /// </remarks>
            [JsonProperty(PropertyName = "report_stacktraces")]
        public string ReportStacktraces {
            get { return this.reportStacktraces; }

            set { this.reportStacktraces = value; }
        }

        /// <summary>
        /// Sanitizers and validators both use CustomAssessRule, so the list a rule sits in is what
        /// tells the two kinds apart.
        /// </summary>
        private List<CustomAssessRule> sanitizers;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Sanitizers
        /// </summary>
        /// <remarks>
        /// List of custom-defined sanitizer rules for the associated application
        /// </remarks>
            [JsonProperty(PropertyName = "sanitizers")]
        public List<CustomAssessRule> Sanitizers {
            get { return this.sanitizers; }

            set { this.sanitizers = value; }
        }

        private List<CustomAssessRule> validators;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Validators
        /// </summary>
        /// <remarks>
        /// List of custom-defined validator rules for the associated application
        /// </remarks>
            [JsonProperty(PropertyName = "validators")]
        public List<CustomAssessRule> Validators {
            get { return this.validators; }

            set { this.validators = value; }
        }
    }

    /// <summary>
    /// Sampling throttle. Every value is nullable, so an omitted field stays null and is never
    /// defaulted to 0 here.
    /// </summary>
    public class ServerSettingsAssessSampling {

        private Boolean? enable;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Samp_Enabld
        /// </summary>
            [JsonProperty(PropertyName = "enable")]
        public Boolean? Enable {
            get { return this.enable; }

            set { this.enable = value; }
        }

        /// <summary>
        /// Ceiling in requests and responses per second. At 50, sampling throttles as the rate
        /// nears 50 per second.
        /// </summary>
        private int? baseline;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Samp_Baseln
        /// </summary>
        /// <remarks>
        /// Maximum number of requests and responses per second that the Assess module should try to sample per second
        /// </remarks>
            [JsonProperty(PropertyName = "baseline")]
        public int? Baseline {
            get { return this.baseline; }

            set { this.baseline = value; }
        }

        /// <summary>
        /// A share out of 100, so the useful range is 0 to 100. That range is not enforced here.
        /// For example, 25 samples 25 of every 100 requests.
        /// </summary>
        private int? requestFrequency;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Samp_Reqfreq
        /// </summary>
        /// <remarks>
        /// Number of _out_ of 100 requests that will be sampled per second
        /// </remarks>
            [JsonProperty(PropertyName = "request_frequency")]
        public int? RequestFrequency {
            get { return this.requestFrequency; }

            set { this.requestFrequency = value; }
        }

        /// <summary>
        /// Same out-of-100 scale as RequestFrequency, but applied to responses.
        /// </summary>
        private int? responseFrequency;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Samp_Respfreq
        /// </summary>
        /// <remarks>
        /// Number of _out_ of 100 responses that will be sampled per second
        /// </remarks>
            [JsonProperty(PropertyName = "response_frequency")]
        public int? ResponseFrequency {
            get { return this.responseFrequency; }

            set { this.responseFrequency = value; }
        }

        /// <summary>
        /// Kept as decimal like IPFilter.Expires. For example, 1000 means one sampling check per
        /// second.
        /// </summary>
        private decimal? windowMs;

        /// <summary>
        /// Gets or sets Srvr_Settings_Assess_Samp_Window_Ms
        /// </summary>
        /// <remarks>
        /// How long, in milliseconds, between sampling checks
        /// </remarks>
            [JsonProperty(PropertyName = "window_ms")]
        public decimal? WindowMs {
            get { return this.windowMs; }

            set { this.windowMs = value; }
        }
    }

    /// <summary>
    /// Protect section. Per the remarks, the rules and enhancers take effect only when Enable is
    /// true.
    /// </summary>
    public class ServerSettingsProtect {

        private Boolean? enable;

        /// <summary>
        /// Gets or sets Srvr_Settings_Prot_Ena
        /// </summary>
        /// <remarks>
        /// Returns true if the protect module is enabled. Other settings/rules will not be applied to the associated application until it is enabled
        /// </remarks>
            [JsonProperty(PropertyName = "enable")]
        public Boolean? Enable {
            get { return this.enable; }

            set { this.enable = value; }
        }

        private ServerSettingsProtectRules rules;

        /// <summary>
        /// Gets or sets Srvr_Settings_Prot_Rules
        /// </summary>
            [JsonProperty(PropertyName = "rules")]
        public ServerSettingsProtectRules Rules {
            get { return this.rules; }

            set { this.rules = value; }
        }

        /// <summary>
        /// Per the remarks, enhancers add detail about possible indicators of compromise to the
        /// log. Null when the JSON omits the key.
        /// </summary>
        private List<ServerSettingsProtectLogEnhancers> logEnhancers;

        /// <summary>
        /// Gets or sets PROTECT_LOG_ENHANCERS
        /// </summary>
        /// <remarks>
        /// Collection of log enhancers for the specified app. Log enhancers can be enabled to include more details about potential indicators of compromise
        /// </remarks>
            [JsonProperty(PropertyName = "log_enhancers")]
        public List<ServerSettingsProtectLogEnhancers> LogEnhancers {
            get { return this.logEnhancers; }

            set { this.logEnhancers = value; }
        }
    }
}
