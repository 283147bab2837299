using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog.Layouts;
using NLog.Targets;
using System.Net;
using System.Net.Sockets;
using NLog;
using NLog.Config;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// This class maintains a loggger interface for logging to a syslog server.
    /// Its configuration is driven using the agent.security_logger.syslog.xxx configurations.
    /// </summary>
    public class SyslogLogger : ISyslogLogger
    {
        private readonly IConfiguration config;
        private readonly IDnsWrap dnsWrap;
        private Logger logger;
        private readonly LogFactory factory;

        /// <summary>
        /// If true, syslog is enabled, otherwise it's disabled.
        /// </summary>
        public bool Enabled { get; private set; }

        /// <summary>
        /// The <see cref="SyslogTarget"/> to send all syslog messages to.
        /// </summary>
        public SyslogTarget SyslogTarget { get; private set; }

        /// <summary>
        /// Syslog FacilityCode, default to 19 [Local3]
        /// </summary>
        public SyslogFacility Facility { get; private set; }

        /// <summary>
        /// Syslog severity for exploit attempts, default to 1 [Alert]
        /// </summary>
        public SyslogSeverity SeverityExploitedLevel { get; private set; }

        /// <summary>
        /// Syslog severity for blocked attempts, default to 5 [Notice]
        /// </summary>
        public SyslogSeverity SeverityBlockedLevel { get; private set; }

        /// <summary>
        /// Syslog severity for blocked at perimeter attempts, default to 5 [Notice]
        /// </summary>
        public SyslogSeverity SeverityBlockedPerimeterLevel { get; private set; }

        /// <summary>
        /// Syslog severity for probed attempts, default to 4 [Warning]
        /// </summary>
        public SyslogSeverity SeverityProbedLevel { get; private set; }

        /// <summary>
        /// Syslog severity for suspicious attempts, default to 4 [Warning]
        /// </summary>
        public SyslogSeverity SeveritySuspiciousLevel { get; private set; }

        public SyslogLogger(IConfiguration config, IDnsWrap dnsWrap)
        {
            this.config = config;
            this.dnsWrap = dnsWrap;
            // A private LogFactory keeps this syslog target out of the agent's own NLog
            // configuration.
            factory = new LogFactory();

            InitializeSyslogLogger();

            // Any change to a listed key rebuilds the target from the full current configuration;
            // changes to protect.enable alone do not trigger a rebuild.
            config.ConfigChanged += (sender, eventArgs) =>
            {
                if (eventArgs.ChangedContainsAny(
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
                    InitializeSyslogLogger();
                }
            };
        }

        /// <summary>
        /// Enabled stays false unless both protect.enable and syslog.enable are on and the server
        /// settings validate; every Log* method checks it first.
        /// </summary>
        private void InitializeSyslogLogger()
        {
            if (!config.GetBoolValue("protect.enable")
                || !config.GetBoolValue("agent.security_logger.syslog.enable"))
            {
                Enabled = false;
                Logging.LogDebug(() => "Syslog is disabled.");
                return;
            }

            if (ValidateSyslogServerConfigValues(out var syslogTarget))
            {
                SyslogTarget = syslogTarget;
                var configuration = new LoggingConfiguration();
                configuration.AddTarget("syslog", SyslogTarget);
                // Accepts every NLog level because severity travels in the event properties, not
                // in the NLog level.
                var rule = new LoggingRule("*", LogLevel.Trace, SyslogTarget);
                configuration.LoggingRules.Add(rule);
                factory.Configuration = configuration;
                // Points an already created logger at the new target after a config change.
                factory.ReconfigExistingLoggers();
                logger = factory.GetLogger("syslog", typeof(SyslogTarget));
                Enabled = true;
            }
            else
            {
                Logging.LogDebug(() => "Invalid syslog settings.  Syslog is disabled.");
                Enabled = false;
            }
        }

        /// <summary>
        /// Sets syslog severity to configured setting. If setting is not found, assigns default.
        /// </summary>
        /// <param name="syslogSeverity">The configured syslog serverity to assign</param>
        /// <param name="defaultSeverity">The default syslog serverity to assign if configured severity setting has not been found</param>
        /// <returns>SyslogSeverity</returns>
        private SyslogSeverity SetSeverity(SyslogSeverity syslogSeverity, SyslogSeverity defaultSeverity)
        {
            // Undefined stands for a missing setting; any other value, including Emergency, is
            // kept as configured.
            return syslogSeverity != SyslogSeverity.Undefined ? syslogSeverity : defaultSeverity;
        }

        /// <summary>
        /// Validates configured syslog server values and creates SyslogTarget for logger
        /// </summary>
        /// <param name="syslogTarget">Syslog server target</param>
        /// <returns>True, if validation succeeds, otherwise false</returns>
        private bool ValidateSyslogServerConfigValues(out SyslogTarget syslogTarget)
        {
            IPAddress serverAddress;
            int serverPort;

            // A null or empty value disables syslog; other invalid values are rejected below.
            var syslogServerAddress = config.GetStringValue("agent.security_logger.syslog.ip");
            if (string.IsNullOrEmpty(syslogServerAddress))
            {
                Logging.LogError("Syslog is set with an empty server address.");
                syslogTarget = default;
                return false;
            }

            // Literal IP addresses skip DNS; host names are resolved once here, so later DNS
            // changes need a config change to take effect.
            if (IPAddress.TryParse(syslogServerAddress, out var ipAddress))
            {
                serverAddress = ipAddress;
            }
            else if (Uri.CheckHostName(syslogServerAddress) != UriHostNameType.Unknown && dnsWrap.TryGetIpAddressForHost(syslogServerAddress, out var hostAddress))
            {
                serverAddress = hostAddress;
            }
            else
            {
                Logging.LogError(() => "Syslog is set with address '" + syslogServerAddress + "' which is an invalid hostname or IP Address");
                syslogTarget = default;
                return false;
            }

            // Get syslog server port. If syslog is enabled, but no port value was configured, yet a syslog server
            // was configured, then the port value is defaulted to 514
            serverPort = 514;
            // Zero or negative ports fall back to 514; upper range is not checked here.
            var syslogPort = config.GetIntValue("agent.security_logger.syslog.port");
            if (syslogPort > 0)
            {
                serverPort = syslogPort;
            }
            else
            {
                Logging.LogWarning("Syslog is enabled with an invalid port - {0} using default port 514", syslogPort);
            }

            // Protocol is UDP unless the connection is encrypted, which switches it to TCP below.
            var protocol = ProtocolType.Udp;

            // Get syslog facility code value and assign it to syslog
            Facility = SyslogFacility.Local3;
            var syslogFacility = config.GetStringValue("agent.security_logger.syslog.facility");
            // A non-numeric facility leaves Local3 without any warning, unlike an out-of-range
            // number.
            if (syslogFacility.IsNullOrWhiteSpace())
            {
                // no facility supplied, assigning default value: Local3 (19)
                Logging.LogInfo(() => $"Syslog FacilityCode was not supplied. The facility code will be set to the default: Local3 [19]");
            }
            else
            {
                // lets try validating that what we have is valid.
                if (int.TryParse(syslogFacility, out var facilityCode))
                {
                    // Syslog facility codes run 0 to 23, so 24 or -1 fall back to Local3 (19).
                    if (facilityCode < 0 || facilityCode > 23)
                    {
                        Logging.LogWarning(() => $"Invalid Syslog FacilityCode supplied, valid range [0 - 23]: supplied [{facilityCode}]. The facility code will be set to the default: Local3 [19]");
                    }
                    else
                    {
                        Facility = (SyslogFacility)facilityCode;
                    }
                }
            }

            // Get syslog conneciton type
            var connectionType = config.GetSyslogConnectionTypeValue("agent.security_logger.syslog.connection_type");

            // Any connection type other than Encrypted leaves the target unencrypted.
            var isSSlEnabled = connectionType == SyslogConnectionType.Encrypted;
            if (isSSlEnabled)
            {
                protocol = ProtocolType.Tcp;
            }

            // Assign syslog severity levels
            SeverityExploitedLevel = SetSeverity(config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_exploited"), SyslogSeverity.Alert);
            SeverityBlockedLevel = SetSeverity(config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked"), SyslogSeverity.Notice);
            SeverityBlockedPerimeterLevel = SetSeverity(config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked_perimeter"), SyslogSeverity.Notice);
            SeverityProbedLevel = SetSeverity(config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_probed"), SyslogSeverity.Warning);
            SeveritySuspiciousLevel = SetSeverity(config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_suspicious"), SyslogSeverity.Warning);

            // create syslog target
            var socketServer = new SyslogTarget(serverAddress, serverPort, protocol, isSSlEnabled)
            {
                Layout = "${message}"
            };

            // Lists Exploited, Blocked and Probed severities only; suspicious and perimeter are
            // not logged.
            Logging.LogDebug(() => $"Syslogger created for: {serverAddress}:{serverPort} [{connectionType}] facility[{Facility}], Severities: Exploited[{SeverityExploitedLevel}], Blocked[{SeverityBlockedLevel}], Probed[{SeverityProbedLevel}]");

            syslogTarget = socketServer;
            return true;
        }

        #region ISyslogLogger
        public void LogExploitedMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Info is fixed so every event passes the Trace rule; the properties carry the real
            // syslog values read by the target.
            var logEvent = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info,
                Properties =
                {
                    { "syslog-facility", Facility },
                    { "syslog-severity", SeverityExploitedLevel }
                }
            };
            logger.Log(logEvent);
        }

        public void LogSuspiciousMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Same event shape as exploited messages, differing only in the severity property.
            var logEvent = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info,
                Properties =
                {
                    { "syslog-facility", Facility },
                    { "syslog-severity", SeveritySuspiciousLevel }
                }
            };
            logger.Log(logEvent);
        }

        public void LogBlockedMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Same event shape as exploited messages, differing only in the severity property.
            var logEvent = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info,
                Properties =
                {
                    { "syslog-facility", Facility },
                    { "syslog-severity", SeverityBlockedLevel }
                }
            };
            logger.Log(logEvent);
        }

        public void LogBlockedPerimeterMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Uses its own severity so perimeter blocks can be told apart from in-application
            // blocks.
            var logEvent = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info,
                Properties =
                {
                    { "syslog-facility", Facility },
                    { "syslog-severity", SeverityBlockedPerimeterLevel }
                }
            };
            logger.Log(logEvent);
        }

        public void LogProbedMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Same event shape as exploited messages, differing only in the severity property.
            var logEvent = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info,
                Properties =
                {
                    { "syslog-facility", Facility },
                    { "syslog-severity", SeverityProbedLevel }
                }
            };
            logger.Log(logEvent);
        }
        #endregion
    }
}
