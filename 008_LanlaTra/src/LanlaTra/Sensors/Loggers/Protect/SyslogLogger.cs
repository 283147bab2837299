/*
 * Sends security events to a syslog server through a private NLog LogFactory, whose single rule
 * routes every level to one SyslogTarget. Initialize reads the protection and syslog settings,
 * lets TryCreateSyslogTarget build the target (address, port, transport, facility and one severity
 * per event kind), wires that target into the factory and sets Enabled. The constructor subscribes
 * to configuration changes, and when any syslog key changes, OnConfigChanged runs Initialize
 * again. Each Log*Message method checks Enabled and sends the text with the facility and its own
 * severity attached as event properties. Dispose releases the factory and target and unsubscribes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.Wrappers;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// Reference for Syslog RFC https://tools.ietf.org/html/rfc5424
    /// Reference for Syslog Facility and Severity Codes https://en.wikipedia.org/wiki/Syslog
    /// </summary>
    public class SyslogLogger : ISyslogLogger, IDisposable
    {
        #region Private Properties

        private readonly IConfiguration _config;
        private readonly IDnsWrap _dnsWrap;
        /// <summary>
        /// Assigned only when Initialize succeeds. The Log methods touch it only while Enabled is
        /// true.
        /// </summary>
        private Logger _sysLogger;
        /// <summary>
        /// One factory per instance, created once. Each successful Initialize replaces its whole
        /// Configuration.
        /// </summary>
        private readonly LogFactory _logFactory;
        #endregion Private Properties

        #region Public Properties
        /// <summary>
        /// True only after a target was built and wired into the factory. Every Log*Message method
        /// checks it before sending.
        /// </summary>
        public bool Enabled { get; private set; }
        public SyslogTarget SyslogTarget { get; private set; }
        /// <summary>
        /// Defaults to Local3. It changes only when the facility setting is an integer from 0 to
        /// 23.
        /// </summary>
        public SyslogFacility Facility { get; private set; }
        /// <summary>
        /// Each severity comes from its own setting, and Unknown is replaced by a default: Notice
        /// for both blocked kinds, Warning for probed and suspicious, and Alert for exploited.
        /// </summary>
        public SyslogSeverity SeverityExploitedLevel { get; private set; }
        public SyslogSeverity SeverityBlockedLevel { get; private set; }
        public SyslogSeverity SeverityBlockedPerimeterLevel { get; private set; }
        public SyslogSeverity SeverityProbedLevel { get; private set; }
        public SyslogSeverity SeveritySuspiciousLevel { get; private set; }
        
        #endregion Public Properties

        #region Constructor
        public SyslogLogger(IConfiguration config, IDnsWrap dnsWrap)
        {
            _config = config;
            _dnsWrap = dnsWrap;
            _logFactory = new LogFactory();
            Initialize();

            // Subscribed after the first Initialize. Dispose removes this handler.
            config.ConfigChanged += OnConfigChanged;
        }
        #endregion Constructor

        #region Public Methods

        private void Initialize()
        {
            var enabled = _config.GetBoolValue("protect.enable");

            // Syslog needs both the general protection switch and its own switch to be on.
            var syslogEnabled = enabled && _config.GetBoolValue("agent.security_logger.syslog.enable");

            if (syslogEnabled)
            {
                if (TryCreateSyslogTarget(out var syslogTarget))
                {
                    // Stored on the property so that Dispose can release it later.
                    SyslogTarget = syslogTarget;

                    // Syslog Target logger
                    var loggingConfig = new LoggingConfiguration();

                    // Syslog Target
                    loggingConfig.AddTarget("syslog", SyslogTarget);

                    // Syslog Rule
                    var syslogRule = new LoggingRule("*", LogLevel.Trace, SyslogTarget);

                    // The pattern "*" with a minimum of Trace matches every logger name and every
                    // level, so all events from this factory reach the syslog target.
                    loggingConfig.LoggingRules.Add(syslogRule);
                    _logFactory.Configuration = loggingConfig;

                    // Applies the new configuration to loggers already obtained from this factory,
                    // such as a _sysLogger from an earlier Initialize.
                    _logFactory.ReconfigExistingLoggers();
                    _sysLogger = _logFactory.GetLogger("syslog", typeof(SyslogTarget));

                    Enabled = true;
                    return;
                }

                Logging.GlobalLogger.Debug("Invalid syslog settings.  Syslog is disabled.");
            }
            else
            {
                // Also reached when protect.enable is off, even if the syslog switch is on.
                Logging.GlobalLogger.Debug("Syslog is disabled.");
            }
            // disabled
            Enabled = false;
        }

        private bool TryCreateSyslogTarget(out SyslogTarget syslogTarget)
        {
            //Syslogg server address
            var syslogHost = _config.GetStringValue("agent.security_logger.syslog.ip");

            // A null or empty host rejects the setup, and no target is built.
            if (string.IsNullOrEmpty(syslogHost))
            {
                Logging.GlobalLogger.Error("Syslog is set with an empty server address.");
                syslogTarget = null;
                return false;
            }

            // Syslog Server
            if (!IPAddress.TryParse(syslogHost, out var ipAddress))
            {
                // Text that is not an IP address must be a syntactically valid host name and must
                // also resolve through the DNS wrapper. Failing either check rejects the setup.
                if (Uri.CheckHostName(syslogHost) == UriHostNameType.Unknown 
                    || !_dnsWrap.TryGetIpAddressForHost(syslogHost, out ipAddress))
                {
                    Logging.GlobalLogger.Error($"Syslog is set with address '{syslogHost}' which is an invalid hostname or IP Address");
                    syslogTarget = null;
                    return false;
                }
            }

            // Port
            int port = 514;
            var syslogPortStr = _config.GetIntValue("agent.security_logger.syslog.port");
            // Zero or a negative value keeps 514, so 0 and -1 both lead to port 514. Any positive
            // value is used as given.
            if (syslogPortStr <= 0)
            {
                Logging.GlobalLogger.Warn("Syslog is enabled with an invalid port - {0} using default port 514", syslogPortStr);
            }
            else
            {
                port = syslogPortStr;
            }

            // The transport is UDP unless the connection is encrypted, which needs TCP.
            var protocol = ProtocolType.Udp; // {Tcp, Udp}

            var syslogConnectionType = _config.GetSyslogConnectionTypeValue("agent.security_logger.syslog.connection_type");

            // Only the Encrypted connection type switches to TCP and sets the secure flag. Every
            // other type stays on UDP without it.
            var secure = syslogConnectionType == SyslogConnectionType.Encrypted;
            if (secure)
            {
                protocol = ProtocolType.Tcp;
            }

            //Syslog Facility Code
            Facility = SyslogFacility.Local3;
            var syslogLoggerFacility = _config.GetStringValue("agent.security_logger.syslog.facility");

            if (string.IsNullOrWhiteSpace(syslogLoggerFacility))
            {
                Logging.GlobalLogger.Info(
                    "Syslog FacilityCode was not supplied. The facility code will be set to the default: Local3 [19]");
            }
            else
            {
                // Text that is not an integer is skipped without a warning, and Local3 stays. For
                // example, "local3" is not parsed.
                if (int.TryParse(syslogLoggerFacility, out var syslogFacilityCode))
                {
                    // Out-of-range codes, such as 24 or -1, log a warning and keep Local3.
                    if (syslogFacilityCode < 0 || syslogFacilityCode > 23)
                    {
                        Logging.GlobalLogger.Warn($"Invalid Syslog FacilityCode supplied, valid range [0 - 23]: supplied [{syslogFacilityCode}]. The facility code will be set to the default: Local3 [19]");
                    }
                    else
                    {
                        // The integer is cast directly to the enum with no name lookup.
                        Facility = (SyslogFacility)syslogFacilityCode;
                    }
                }
            }

            // Level severity Blocked via perimeter
            SeverityBlockedPerimeterLevel = SyslogSeverityValueOrDefault(
                _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked_perimeter"),
                SyslogSeverity.Notice);

            // Level severity Blocked 
            SeverityBlockedLevel = SyslogSeverityValueOrDefault(
                _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked"),
                SyslogSeverity.Notice);

            // Level severity Probed 
            SeverityProbedLevel = SyslogSeverityValueOrDefault(
                _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_probed"),
                SyslogSeverity.Warning);

            // Level severity Exploited
            SeverityExploitedLevel = SyslogSeverityValueOrDefault(
                _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_exploited"),
                SyslogSeverity.Alert);

            // Level severity Suspicious
            SeveritySuspiciousLevel = SyslogSeverityValueOrDefault(
                _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_suspicious"),
                SyslogSeverity.Warning);

            // Log levels for syslog created
            Logging.GlobalLogger.Debug(() => $"Syslogger created for: {ipAddress}:{port} " +
                                             $"[{syslogConnectionType}] facility[{Facility}], Severities: Exploited[{SeverityExploitedLevel}], " +
                                             $"Blocked[{SeverityBlockedLevel}], Probed[{SeverityProbedLevel}]");
            // The layout sends only the message text. Facility and severity travel as event
            // properties that the Log methods set.
            syslogTarget = new SyslogTarget(ipAddress, port, protocol, secure)
            {
                // message
                Layout = "${message}"
            };

            return true;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these syslog keys trigger a rebuild. A change limited to other keys,
            // protect.enable among them, leaves the current target and Enabled state in place.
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
                // Runs the full setup again. If the new settings are invalid, Enabled becomes
                // false and the Log methods stop sending.
                Initialize();
            }
        }

        public void LogExploitedMessage(string message)
        {
            if (Enabled)
            {
                // The NLog level is fixed at Info, which passes the Trace rule. The syslog
                // severity comes from the property, not from this level.
                var theEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        {"syslog-facility", Facility},
                        {"syslog-severity", SeverityExploitedLevel}
                    }
                };

                _sysLogger.Log(theEvent);
            }
        }

        public void LogSuspiciousMessage(string message)
        {
            if (Enabled)
            {
                // Same shape as the exploited message, with the suspicious severity instead.
                var theEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        {"syslog-facility", Facility},
                        {"syslog-severity", SeveritySuspiciousLevel}
                    }
                };

                _sysLogger.Log(theEvent);
            }
        }

        public void LogBlockedMessage(string message)
        {
            if (Enabled)
            {
                // Same shape, with the blocked severity.
                var theEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        {"syslog-facility", Facility},
                        {"syslog-severity", SeverityBlockedLevel}
                    }
                };

                _sysLogger.Log(theEvent);
            }
        }

        public void LogBlockedPerimeterMessage(string message)
        {
            if (Enabled)
            {
                // Same shape, with the blocked-perimeter severity.
                var theEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        {"syslog-facility", Facility},
                        {"syslog-severity", SeverityBlockedPerimeterLevel}
                    }
                };

                _sysLogger.Log(theEvent);
            }
        }

        public void LogProbedMessage(string message)
        {
            if (Enabled)
            {
                // Same shape, with the probed severity.
                var theEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        {"syslog-facility", Facility},
                        {"syslog-severity", SeverityProbedLevel}
                    }
                };

                _sysLogger.Log(theEvent);
            }
        }

        private SyslogSeverity SyslogSeverityValueOrDefault(
            SyslogSeverity connectionType, SyslogSeverity defaultValue)
        {
            // Unknown is treated as unset, so it maps to the default. Any other value, including
            // one the caller chose, passes through unchanged.
            return connectionType != SyslogSeverity.Unknown ? connectionType : defaultValue;
        }

        public void Dispose()
        {
            // The null-conditional calls tolerate a target that was never created because syslog
            // was disabled or invalid.
            _logFactory?.Dispose();
            SyslogTarget?.Dispose();
            _config.ConfigChanged -= OnConfigChanged;
        }
        #endregion Public Methods
    }
}
