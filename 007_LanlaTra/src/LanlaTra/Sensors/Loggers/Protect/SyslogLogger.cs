/*
 * Forwards security events to a syslog server through a private NLog LogFactory configured with a
 * single syslog target. Initialize reads the protection and syslog settings; on valid settings it
 * builds the target, routes every logger and level to it, and fetches the logger that the five
 * Log*Message methods share, otherwise it leaves Enabled false, which makes those methods do
 * nothing. The constructor runs Initialize once and then subscribes to configuration changes, so a
 * change to any watched syslog key rebuilds the setup. Each message goes out at NLog Info level,
 * with the facility and its category's severity attached as event properties.
 */
using System;
using System.Net;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.Wrappers;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LanlaTra.Sensors.Loggers.Protect
{
    public class SyslogLogger : ISyslogLogger, IDisposable
    {
        private readonly IConfiguration _config;
        private readonly IDnsWrap _dnsWrap;
        /// <summary>
        /// Replaced on each successful Initialize; read only while Enabled is true.
        /// </summary>
        private Logger _sysLogger;
        private readonly LogFactory _logFactory;
        /// <summary>
        /// Checked by every Log*Message method; a failed or disabled re-initialization sets it
        /// false but keeps the previous target and logger objects.
        /// </summary>
        public bool Enabled { get; private set; }
        public SyslogTarget SyslogTarget { get; private set; }

        /// <summary>
        /// Set by TryCreateSyslogTarget; stays Local3 unless a numeric code from 0 to 23 is
        /// configured.
        /// </summary>
        public SyslogFacility Facility { get; private set; }

        /// <summary>
        /// Per-category severities; each falls back to its own default when configuration returns
        /// SyslogSeverity.DEFAULT.
        /// </summary>
        public SyslogSeverity SeverityExploitedLevel { get; private set; }
        public SyslogSeverity SeverityBlockedLevel { get; private set; }
        public SyslogSeverity SeverityBlockedPerimeterLevel { get; private set; }
        public SyslogSeverity SeverityProbedLevel { get; private set; }
        public SyslogSeverity SeveritySuspiciousLevel { get; private set; }

        public SyslogLogger(IConfiguration config, IDnsWrap dnsWrap)
        {
            _config = config;
            _dnsWrap = dnsWrap;
            _logFactory = new LogFactory();
            Initialize();
            // Subscribed after the first Initialize; Dispose removes the handler.
            config.ConfigChanged += OnConfigChanged;
        }

        private void Initialize()
        {
            // Both the protection switch and the syslog switch must be on; either one off leaves
            // the logger disabled.
            if (!_config.GetBoolValue(PROPERTY_KEYS.ProtectEnable) ||
                !_config.GetBoolValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogEnable))
            {
                Logging.GlobalLogger.Debug(() => "Syslog is disabled.");
                Enabled = false;
            }
            else
            {
                if (TryCreateSyslogTarget(out SyslogTarget syslogTarget))
                {
                    SyslogTarget = syslogTarget;

                    var config = new NLog.Config.LoggingConfiguration();
                    config.AddTarget("syslog", SyslogTarget);
                    // '*' with a Trace minimum sends events from every logger name at every level
                    // to the syslog target.
                    var syslogRule = new LoggingRule("*", LogLevel.Trace, SyslogTarget);
                    config.LoggingRules.Add(syslogRule);
                    // Assigning a fresh configuration replaces whatever an earlier Initialize
                    // installed on this factory.
                    _logFactory.Configuration = config;

                    // This call tells NLog that its configuration has changed.
                    _logFactory.ReconfigExistingLoggers();

                    // Taken from the private factory, so its events follow only the configuration
                    // set above rather than the global NLog setup.
                    _sysLogger = _logFactory.GetLogger("syslog", typeof(SyslogTarget));

                    Enabled = true;
                }
                else
                {
                    Logging.GlobalLogger.Debug("Invalid syslog settings.  Syslog is disabled.");
                    Enabled = false;
                    return;
                }
            }
        }

        private bool TryCreateSyslogTarget(out SyslogTarget syslogTarget)
        {
            syslogTarget = null;
            var ipAddressString = _config.GetStringValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogIp);
            // A missing address fails setup outright; there is no default host.
            if (string.IsNullOrEmpty(ipAddressString))
            {
                Logging.GlobalLogger.Error($"Syslog is set with an empty server address.");
                return false;
            }

            IPAddress ipAddress;
            var portNumber = 514;

            // An IP literal is used as given; otherwise the string must pass Uri.CheckHostName and
            // resolve through the DNS wrapper, and failing both ends setup.
            if (IPAddress.TryParse(ipAddressString, out ipAddress))
            {
                // Do nothing, just skip the /else blocks
            }
            else if (Uri.CheckHostName(ipAddressString) != UriHostNameType.Unknown &&
                     _dnsWrap.TryGetIpAddressForHost(ipAddressString, out ipAddress))
            {
                // Do nothing, just skip the /else blocks
            }
            else
            {
                Logging.GlobalLogger.Error($"Syslog is set with address '{ipAddressString}' which is an invalid hostname or IP Address");
                return false;
            }

            // validate and set port
            var portString = _config.GetIntValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogPort);
            // Zero or a negative port keeps the default 514.
            if (portString <= 0)
            {
                Logging.GlobalLogger.Warn("Syslog is enabled with an invalid port - {0} using default port 514", portString);
            }
            else
            {
                portNumber = portString;
            }

            // UDP by default; an encrypted connection switches it to TCP below
            var protocol = System.Net.Sockets.ProtocolType.Udp;

            // validate and set Syslog Facility
            Facility = SyslogFacility.Local3;
            string facilityString = _config.GetStringValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogFacility);
            // Blank keeps Local3 with an info message; a numeric code outside 0 to 23 keeps Local3
            // with a warning; a non-numeric string keeps Local3 with no message at all.
            if (string.IsNullOrWhiteSpace(facilityString))
            {
                Logging.GlobalLogger.Info(() => "Syslog FacilityCode was not supplied. The facility code will be set to the default: Local3 [19]");
            }
            else if (int.TryParse(facilityString, out int facilityAsInt))
            {
                if (facilityAsInt < 0 || facilityAsInt > 23)
                {
                    Logging.GlobalLogger.Warn($"Invalid Syslog FacilityCode supplied, valid range [0 - 23]: supplied [{facilityAsInt}]. The facility code will be set to the default: Local3 [19]");
                }
                else
                {
                    // The number maps straight onto the enum, e.g. '19' yields Local3, the same as
                    // the default named in the messages above.
                    Facility = (SyslogFacility)facilityAsInt;
                }
            }

            var syslogConnectionType = _config.GetSyslogConnectionTypeValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogConnectionType);

            // Defaults when unset: Notice for blocked and blocked-perimeter, Alert for exploited,
            // Warning for probed and suspicious.
            SeverityBlockedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityBlocked), SyslogSeverity.Notice);
            SeverityExploitedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityExploited), SyslogSeverity.Alert);
            SeverityBlockedPerimeterLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityBlockedPerimeter), SyslogSeverity.Notice);
            SeverityProbedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityProbed), SyslogSeverity.Warning);
            SeveritySuspiciousLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue(PROPERTY_KEYS.AgentSecurityLoggerSyslogSeveritySuspicious), SyslogSeverity.Warning);

            // Encrypted connections use TCP with the encrypt flag; every other connection type
            // stays on UDP.
            var encrypt = syslogConnectionType == SyslogConnectionType.Encrypted;
            if (encrypt)
            {
                protocol = System.Net.Sockets.ProtocolType.Tcp;
            }

            // The '${message}' layout renders only the message text, without NLog's usual time,
            // level or logger fields.
            syslogTarget = new SyslogTarget(ipAddress, portNumber, protocol, encrypt) { Layout = "${message}" };

            Logging.GlobalLogger.Debug(() =>
                $"Syslogger created for: {ipAddress}:{portNumber} " +
                $"[{syslogConnectionType}] facility[{Facility}], Severities: " +
                $"Exploited[{SeverityExploitedLevel}], Blocked[{SeverityBlockedLevel}], Probed[{SeverityProbedLevel}]");
            return true;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Rebuilds only when a changed key is one of the listed syslog settings; the
            // protection switch is not among them, so toggling it alone triggers no rebuild.
            if (e.ChangedContainsAny(PROPERTY_KEYS.AgentSecurityLoggerSyslogEnable, PROPERTY_KEYS.AgentSecurityLoggerSyslogConnectionType, PROPERTY_KEYS.AgentSecurityLoggerSyslogFacility, PROPERTY_KEYS.AgentSecurityLoggerSyslogIp, PROPERTY_KEYS.AgentSecurityLoggerSyslogPort, PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityBlocked, PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityBlockedPerimeter, PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityExploited, PROPERTY_KEYS.AgentSecurityLoggerSyslogSeverityProbed, PROPERTY_KEYS.AgentSecurityLoggerSyslogSeveritySuspicious))
            {
                Initialize();
            }
        }

        public void LogExploitedMessage(string message)
        {
            if (Enabled)
            {
                // Builds a fresh event per call; Info passes the Trace-minimum rule, and the two
                // properties carry the facility and the exploited severity beside the text.
                var logEvent = new LogEventInfo
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                logEvent.Properties["syslog-facility"] = Facility;
                logEvent.Properties["syslog-severity"] = SeverityExploitedLevel;
                _sysLogger.Log(logEvent);
            }
        }

        public void LogSuspiciousMessage(string message)
        {
            if (Enabled)
            {
                // Same as LogExploitedMessage, with the suspicious severity.
                var logEvent = new LogEventInfo
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                logEvent.Properties["syslog-facility"] = Facility;
                logEvent.Properties["syslog-severity"] = SeveritySuspiciousLevel;
                _sysLogger.Log(logEvent);
            }
        }

        public void LogBlockedMessage(string message)
        {
            if (Enabled)
            {
                // Same as LogExploitedMessage, with the blocked severity.
                var logEvent = new LogEventInfo
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                logEvent.Properties["syslog-facility"] = Facility;
                logEvent.Properties["syslog-severity"] = SeverityBlockedLevel;
                _sysLogger.Log(logEvent);
            }
        }

        public void LogBlockedPerimeterMessage(string message)
        {
            if (Enabled)
            {
                // Same as LogExploitedMessage, with the blocked-perimeter severity.
                var logEvent = new LogEventInfo
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                logEvent.Properties["syslog-facility"] = Facility;
                logEvent.Properties["syslog-severity"] = SeverityBlockedPerimeterLevel;
                _sysLogger.Log(logEvent);
            }
        }

        public void LogProbedMessage(string message)
        {
            if (Enabled)
            {
                // Same as LogExploitedMessage, with the probed severity.
                var logEvent = new LogEventInfo
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                logEvent.Properties["syslog-facility"] = Facility;
                logEvent.Properties["syslog-severity"] = SeverityProbedLevel;
                _sysLogger.Log(logEvent);
            }
        }

        /// <summary>
        /// Returns the first argument unless it is SyslogSeverity.DEFAULT, in which case the
        /// caller's default is used, e.g. DEFAULT with Notice yields Notice.
        /// </summary>
        private SyslogSeverity SyslogSeverityValueOrDefault(SyslogSeverity connectionType, SyslogSeverity defaultValue)
        {
            if (connectionType != SyslogSeverity.DEFAULT)
            {
                return connectionType;
            }

            return defaultValue;
        }

        public void Dispose()
        {
            // Disposes the factory and the current target, then detaches from configuration
            // changes so no later change re-creates them.
            _logFactory?.Dispose();
            SyslogTarget?.Dispose();
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
