/*
 * Sends security event messages to a syslog server through a private NLog LogFactory whose only
 * rule routes every logger to a single SyslogTarget. The constructor runs Initialize once and then
 * subscribes to configuration changes, so any later change to one of the listed syslog keys runs
 * Initialize again and rebuilds the target from current settings. Initialize either sets Enabled
 * to false or installs a new target and logger, and each Log*Message method sends only while
 * Enabled is true. Every message carries the configured facility and a severity chosen by its
 * event category. Dispose releases the factory and target and stops listening for configuration
 * changes.
 */
namespace LanlaTra.Product.Protect.Loggers
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.Protect.Syslog;
    using DalteNo.Wrappers;
    using NLog;
    using NLog.Config;

public class SyslogLogger : ISyslogLogger, IDisposable
    {
        private readonly IConfiguration _config;
        private readonly IDnsWrap _dnsWrap;
        /// <summary>
        /// Stays null until Initialize first builds a target; the Enabled check in each Log*Message
        /// method keeps calls away from it until then.
        /// </summary>
        private Logger _sysLogger;
        /// <summary>
        /// A separate factory, so this configuration is kept apart from the process-wide NLog setup
        /// used by Logging.GlobalLogger.
        /// </summary>
        private readonly LogFactory _logFactory;

        public bool Enabled { get; private set; }

        public SyslogTarget SyslogTarget { get; private set; }

        public SyslogFacility Facility { get; private set; }

        public SyslogSeverity SeverityExploitedLevel { get; private set; }

        public SyslogSeverity SeverityBlockedLevel { get; private set; }

        public SyslogSeverity SeverityBlockedPerimeterLevel { get; private set; }

        public SyslogSeverity SeverityProbedLevel { get; private set; }

        public SyslogSeverity SeveritySuspiciousLevel { get; private set; }

        public SyslogLogger(IConfiguration config, IDnsWrap dnsWrap)
        {
            this._config = config;
            this._dnsWrap = dnsWrap;
            this._logFactory = new LogFactory();
            this.Initialize();
            // Subscribing after the first Initialize means a change event cannot start a rebuild
            // before the initial one has finished.
            this._config.ConfigChanged += this.OnConfigChanged;
        }

        private void Initialize()
        {
            // Both switches must be true; if either is false, no target is built and all
            // Log*Message calls send nothing.
            if ((!this._config.GetBoolValue("protect.enable")) ||
                (!this._config.GetBoolValue("agent.security_logger.syslog.enable")))
            {
                Logging.GlobalLogger.Debug("Syslog is disabled.");
                this.Enabled = false;
            }
            else if (this.TryCreateSyslogTarget(out var syslogTarget))
            {
                this.SyslogTarget = syslogTarget;
                var loggingConfiguration = new LoggingConfiguration();
                loggingConfiguration.AddTarget("syslog", this.SyslogTarget);
                // A Trace minimum with a "*" pattern lets every event from this factory reach the
                // target, so the fixed Info level set by the Log*Message methods never filters a
                // message.
                var rule = new LoggingRule("*", LogLevel.Trace, this.SyslogTarget);
                loggingConfiguration.LoggingRules.Add(rule);
                // Invariant culture makes any culture-sensitive formatting of message values the
                // same on every machine.
                loggingConfiguration.DefaultCultureInfo = System.Globalization.CultureInfo.InvariantCulture;
                this._logFactory.Configuration = loggingConfiguration;
                // Applies the new configuration to loggers this factory has already handed out, so
                // a rebuild after a configuration change takes effect for them too.
                this._logFactory.ReconfigExistingLoggers();
                this._sysLogger = this._logFactory.GetLogger("syslog", typeof(SyslogTarget));
                this.Enabled = true;
            }
            else
            {
                Logging.GlobalLogger.Debug("Invalid syslog settings.  Syslog is disabled.");
                this.Enabled = false;
            }
        }

        /// <summary>
        /// Returns false only when the server address is empty or cannot be resolved. A bad port,
        /// facility or severity falls back to its default instead. Facility and the five severity
        /// properties are assigned here as a side effect, before the target exists.
        /// </summary>
        private bool TryCreateSyslogTarget(out SyslogTarget syslogTarget)
        {
            const int DEFAULT_PORT = 514;

            const SyslogFacility DEFAULT_FACILITY = SyslogFacility.Local3;

            const SyslogSeverity DEFAULT_SEVERITY_EXPLOITED = SyslogSeverity.Alert;

            const SyslogSeverity DEFAULT_SEVERITY_SUSPICIOUS = SyslogSeverity.Warning;

            const SyslogSeverity DEFAULT_SEVERITY_BLOCKED = SyslogSeverity.Notice;

            const SyslogSeverity DEFAULT_SEVERITY_BLOCKED_PERIMETER = SyslogSeverity.Notice;

            const SyslogSeverity DEFAULT_SEVERITY_PROBED = SyslogSeverity.Warning;

            syslogTarget = null;

            var syslogServerIpStr = this._config.GetStringValue("agent.security_logger.syslog.ip");

            if (string.IsNullOrEmpty(syslogServerIpStr))
            {
                Logging.GlobalLogger.Error("Syslog is set with an empty server address.");
                return false;
            }

            IPAddress ipAddress;

            // A literal IPv4 or IPv6 address is used directly. Otherwise the value must look like
            // a host name to Uri.CheckHostName and must resolve through the DNS wrapper, so
            // "localhost" can pass while a string with spaces fails without any lookup.
            if (!IPAddress.TryParse(syslogServerIpStr, out ipAddress))
            {
                if (Uri.CheckHostName(syslogServerIpStr) != UriHostNameType.Unknown &&
                    this._dnsWrap.TryGetIpAddressForHost(syslogServerIpStr, out var ip))
                {
                    ipAddress = ip;
                }
                else
                {
                    Logging.GlobalLogger.Error("Syslog is set with address '" + syslogServerIpStr + "' which is an invalid hostname or IP Address");
                    return false;
                }
            }

            var syslogServerPort = DEFAULT_PORT;
            var portObject = this._config.GetIntValue("agent.security_logger.syslog.port");
            // A port of 0 or below, such as -1, logs a warning and keeps 514. Any positive value
            // is used as given.
            if (portObject <= 0)
            {
                Logging.GlobalLogger.Warn("Syslog is enabled with an invalid port - {0} using default port 514", portObject);
            }
            else
            {
                syslogServerPort = portObject;
            }

            // The transport defaults to UDP; an encrypted connection switches it to TCP below.
            var protocolType = ProtocolType.Udp;

            var facilityString = this._config.GetStringValue("agent.security_logger.syslog.facility");

            // A missing or blank facility uses Local3 and logs only at Info level, since leaving
            // it unset is expected.
            if (string.IsNullOrWhiteSpace(facilityString))
            {
                Logging.GlobalLogger.Info(() => "Syslog FacilityCode was not supplied. The facility code will be set to the default: Local3 [19]");
                Facility = DEFAULT_FACILITY;
            }
            else
            {
                if (int.TryParse(facilityString, out var result))
                {
                    // Numeric values are cast straight to the enum. For example, "19" becomes
                    // facility value 19, while "24" or "-1" logs a warning and falls back to
                    // Local3.
                    if (result < 0 || result > 23)
                    {
                        Logging.GlobalLogger.Warn(string.Format("Invalid Syslog FacilityCode supplied, valid range [0 - 23]: supplied [{0}]. The facility code will be set to the default: Local3 [19]", result));
                        Facility = DEFAULT_FACILITY;
                    }
                    else
                    {
                        Facility = (SyslogFacility)result;
                    }
                }
                else
                {
                    // A value that is not an integer at all falls back to Local3 without logging
                    // anything.
                    Facility = DEFAULT_FACILITY;
                }
            }

            var syslogConnectionType = this._config.GetSyslogConnectionTypeValue("agent.security_logger.syslog.connection_type");

            // Only the Encrypted connection type turns on TLS and switches to TCP. Every other
            // value keeps UDP without TLS.
            var useTls = syslogConnectionType == SyslogConnectionType.Encrypted;
            if (useTls)
            {
                protocolType = ProtocolType.Tcp;
            }

            // Each category reads its own key, and an Unknown result is replaced by that
            // category's default. Exploited defaults to Alert, Suspicious and Probed default to
            // Warning, and both Blocked kinds default to Notice.
            SeverityExploitedLevel = SyslogSeverityValueOrDefault(this._config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_exploited"), DEFAULT_SEVERITY_EXPLOITED);
            SeveritySuspiciousLevel = SyslogSeverityValueOrDefault(this._config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_suspicious"), DEFAULT_SEVERITY_SUSPICIOUS);
            SeverityBlockedLevel = SyslogSeverityValueOrDefault(this._config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked"), DEFAULT_SEVERITY_BLOCKED);
            SeverityBlockedPerimeterLevel = SyslogSeverityValueOrDefault(this._config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked_perimeter"), DEFAULT_SEVERITY_BLOCKED_PERIMETER);
            SeverityProbedLevel = SyslogSeverityValueOrDefault(this._config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_probed"), DEFAULT_SEVERITY_PROBED);

            var slt = new SyslogTarget(ipAddress, syslogServerPort, protocolType, useTls)
                                     {
                                        Layout = "${message}"
                                     };

            // The lambda defers building this string until debug output is actually written.
            Logging.GlobalLogger.Debug(() => $"Syslogger created for: {ipAddress}:{syslogServerPort} " +
                                             $"[{syslogConnectionType}] facility[{Facility}], Severities: " +
                                             $"Exploited[{SeverityExploitedLevel}], Blocked[{SeverityBlockedLevel}], " +
                                             $"Probed[{SeverityProbedLevel}]");

            syslogTarget = slt;
            return true;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only changes to these syslog keys trigger a rebuild; changes to any other key leave
            // the current target and settings in place.
            if (e.ChangedContainsAny(
                "agent.security_logger.syslog.enable",
                "agent.security_logger.syslog.connection_type",
                "agent.security_logger.syslog.facility",
                "agent.security_logger.syslog.ip",
                "agent.security_logger.syslog.port",
                "agent.security_logger.syslog.severity_blocked",
                "agent.security_logger.syslog.severity_blocked_perimeter",
                "agent.security_logger.syslog.severity_exploited",
                "agent.security_logger.syslog.severity_probed",
                "agent.security_logger.syslog.severity_suspicious"))
            {
                Initialize();
            }
        }

        /// <summary>
        /// While disabled, the message is dropped without logging anything. Otherwise the
        /// category's severity and the shared Facility are attached as event properties under
        /// "syslog-facility" and "syslog-severity". The NLog level is always Info, so the attached
        /// severity is what distinguishes one category from another.
        /// </summary>
        public void LogExploitedMessage(string message)
        {
            if (this.Enabled)
            {
                var eventInfo = new LogEventInfo()
                                {
                                    Message = message,
                                    Level = LogLevel.Info,
                                    Properties = { { "syslog-facility", Facility },
                                                   { "syslog-severity", SeverityExploitedLevel } }
                                };
                this._sysLogger.Log(eventInfo);
            }
        }

        /// <summary>
        /// Uses the same pattern as LogExploitedMessage but attaches SeveritySuspiciousLevel.
        /// </summary>
        public void LogSuspiciousMessage(string message)
        {
            if (this.Enabled)
            {
                var eventInfo = new LogEventInfo()
                                {
                                    Message = message,
                                    Level = LogLevel.Info,
                                    Properties = { { "syslog-facility", Facility },
                                                   { "syslog-severity", SeveritySuspiciousLevel } }
                                };
                this._sysLogger.Log(eventInfo);
            }
        }

        /// <summary>
        /// Uses the same pattern as LogExploitedMessage but attaches SeverityBlockedLevel.
        /// </summary>
        public void LogBlockedMessage(string message)
        {
            if (this.Enabled)
            {
                var eventInfo = new LogEventInfo()
                                {
                                    Message = message,
                                    Level = LogLevel.Info,
                                    Properties = { { "syslog-facility", Facility },
                                                   { "syslog-severity", SeverityBlockedLevel } }
                                };
                this._sysLogger.Log(eventInfo);
            }
        }

        /// <summary>
        /// Uses the same pattern as LogExploitedMessage but attaches SeverityBlockedPerimeterLevel.
        /// </summary>
        public void LogBlockedPerimeterMessage(string message)
        {
            if (this.Enabled)
            {
                var eventInfo = new LogEventInfo()
                                {
                                    Message = message,
                                    Level = LogLevel.Info,
                                    Properties = { { "syslog-facility", Facility },
                                                   { "syslog-severity", SeverityBlockedPerimeterLevel } }
                                };
                this._sysLogger.Log(eventInfo);
            }
        }

        /// <summary>
        /// Uses the same pattern as LogExploitedMessage but attaches SeverityProbedLevel.
        /// </summary>
        public void LogProbedMessage(string message)
        {
            if (this.Enabled)
            {
                var eventInfo = new LogEventInfo()
                                {
                                    Message = message,
                                    Level = LogLevel.Info,
                                    Properties = { { "syslog-facility", Facility },
                                                   { "syslog-severity", SeverityProbedLevel } }
                                };
                this._sysLogger.Log(eventInfo);
            }
        }

        /// <summary>
        /// Unknown is treated as "not configured". For example, a value of Unknown with a default
        /// of Notice returns Notice, while a value of Alert returns Alert unchanged.
        /// </summary>
        private SyslogSeverity SyslogSeverityValueOrDefault(SyslogSeverity connectionType, SyslogSeverity defaultValue)
        {
            if ((SyslogSeverity.Unknown != connectionType))
                return connectionType;
            return defaultValue;

        }

        /// <summary>
        /// Null-conditional calls cover a target that was never created because syslog was disabled
        /// or its settings were invalid. Removing the handler stops later configuration changes
        /// from rebuilding a disposed logger.
        /// </summary>
        public void Dispose()
        {
            this._logFactory?.Dispose();
            this.SyslogTarget?.Dispose();
            this._config.ConfigChanged -= this.OnConfigChanged;
        }
    }
}
