/*
 * Sends security events to a syslog server through a private NLog LogFactory, which keeps them
 * apart from the agent's other NLog output. Initialize runs in the constructor and again on each
 * relevant configuration change. It needs both protect and syslog enabled, then builds a
 * SyslogTarget from the address, port, facility and connection-type settings, and routes every
 * logger level to it. Each Log*Message method attaches the facility and that event kind's severity
 * to the message, but only while Enabled is true. Dispose releases the factory and the target and
 * unsubscribes from configuration changes.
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
    public class SyslogLogger : ISyslogLogger, IDisposable
    {
        /// <summary>
        /// Gates every Log*Message call. It is true only after Initialize completed with a valid
        /// target; until then _sysLogger may be null.
        /// </summary>
        public bool Enabled { get; private set; }

        public SyslogTarget SyslogTarget { get; private set; }

        public SyslogFacility Facility { get; private set; }

        /// <summary>
        /// These five severities are filled in by TryCreateSyslogTarget, each falling back to its
        /// own default when the configured value is Unknown.
        /// </summary>
        public SyslogSeverity SeverityExploitedLevel { get; private set; }

        public SyslogSeverity SeverityBlockedLevel { get; private set; }

        public SyslogSeverity SeverityBlockedPerimeterLevel { get; private set; }

        public SyslogSeverity SeverityProbedLevel { get; private set; }

        public SyslogSeverity SeveritySuspiciousLevel { get; private set; }

        private readonly IConfiguration _config;
        private readonly IDnsWrap _dnsWrap;

        private Logger _sysLogger;
        /// <summary>
        /// Created once in the constructor. Each Initialize replaces its Configuration instead of
        /// creating a new factory.
        /// </summary>
        private readonly LogFactory _logFactory;

        public SyslogLogger(IConfiguration config, IDnsWrap dnsWrap)
        {
            _config = config;
            _dnsWrap = dnsWrap;
            _logFactory = new LogFactory();
            Initialize();
            config.ConfigChanged += OnConfigChanged;
        }

        private void Initialize()
        {
            // Both switches must be true. When either is off, Enabled is cleared and no target is
            // built.
            var syslogEnabled = _config.GetBoolValue("protect.enable") && _config.GetBoolValue("agent.security_logger.syslog.enable");
            if (!syslogEnabled)
            {
                Enabled = false;
                Logging.GlobalLogger.Debug(() => "Syslog is disabled.");
                return;
            }

            if (!TryCreateSyslogTarget(out var target))
            {
                Logging.GlobalLogger.Debug(() => "Invalid syslog settings.  Syslog is disabled.");
                Enabled = false;
                return;
            }

            this.SyslogTarget = target!;
            var nlogConfig = new LoggingConfiguration();
            // The "*" rule with minimum level Trace sends every event from this factory to the
            // syslog target, whatever its NLog level.
            var syslogLoggingRule = new LoggingRule("*", LogLevel.Trace, SyslogTarget);
            nlogConfig.AddTarget("syslog", SyslogTarget);
            nlogConfig.LoggingRules.Add(syslogLoggingRule);
            _logFactory.Configuration = nlogConfig;
            // Reconfiguring applies the new configuration to loggers the factory already handed
            // out, which matters when Initialize reruns after a config change.
            _logFactory.ReconfigExistingLoggers();
            _sysLogger = _logFactory.GetLogger("syslog", typeof(SyslogTarget));
            Enabled = true;
        }

        private bool TryCreateSyslogTarget(out SyslogTarget? syslogTarget)
        {
            syslogTarget = null;

            // A missing ip setting fails before any port, facility or severity is read, so those
            // properties keep their earlier values.
            if (!_config.TryGetValue("agent.security_logger.syslog.ip", out var ip))
            {
                Logging.GlobalLogger.Error("Syslog is set with an empty server address.");
                return false;
            }

            // An IP literal is used as is. Otherwise the value must have DNS hostname syntax and
            // resolve through _dnsWrap, or the whole target is rejected.
            if (IPAddress.TryParse(ip, out var ipAddress))
            {
                // supplied value was an ip address, no need to resolve
            }
            else if (Uri.CheckHostName(ip!) == UriHostNameType.Dns && _dnsWrap.TryGetIpAddressForHost(ip!, out ipAddress))
            {
                // supply value was successfully resolved
            }
            else
            {
                Logging.GlobalLogger.Error($"Syslog is set with address '{ip}' which is an invalid hostname or IP Address");
                return false;
            }

            var port = 514;
            var portString = _config.GetIntValue("agent.security_logger.syslog.port");
            // A zero or negative configured port falls back to 514, e.g. 0 gives 514 and 6514 is
            // kept.
            if (portString <= 0)
            {
                Logging.GlobalLogger.Warn("Syslog is enabled with an invalid port - {0} using default port 514", portString);
            }
            else
            {
                port = portString;
            }

            // Transport is UDP unless the connection is encrypted, which switches it to TCP below.
            var protocol = ProtocolType.Udp;

            Facility = SyslogFacility.Local3;
            var facilityCode = _config.GetStringValue("agent.security_logger.syslog.facility");
            // A blank value keeps Local3. A non-numeric, non-blank value also keeps Local3 without
            // logging anything.
            if (string.IsNullOrWhiteSpace(facilityCode))
            {
                Logging.GlobalLogger.Info(() => "Syslog FacilityCode was not supplied. The facility code will be set to the default: Local3 [19]");
            }
            else if(int.TryParse(facilityCode, out var facilityCodeInt))
            {
                // Range check against the enum values of Kernel and Local7. An out-of-range
                // number, such as -1, is logged and keeps Local3.
                if(facilityCodeInt < (int)SyslogFacility.Kernel || facilityCodeInt > (int)SyslogFacility.Local7)
                {
                    Logging.GlobalLogger.Warn($"Invalid Syslog FacilityCode supplied, valid range [{(int)SyslogFacility.Kernel} - {(int)SyslogFacility.Local7}]: supplied [{facilityCodeInt}]. The facility code will be set to the default: Local3 [19]");
                }
                else
                {
                    Facility = (SyslogFacility)facilityCodeInt;
                }
            }

            var syslogConnectionType = _config.GetSyslogConnectionTypeValue("agent.security_logger.syslog.connection_type");
            var encryptionEnabled = syslogConnectionType == SyslogConnectionType.Encrypted;
            // An encrypted connection switches the transport to TCP and passes the encryption flag
            // to the target. Any other type stays on UDP without encryption.
            if (encryptionEnabled)
            {
                protocol = ProtocolType.Tcp;
            }

            // The layout "${message}" sends only the message text, with no NLog timestamp or level
            // prefix.
            var syslogTargetLocal = new SyslogTarget(ipAddress, port, protocol, encryptionEnabled)
            {
                Layout = "${message}"
            };

            // For example, an Unknown severity_exploited setting yields Alert, and any other value
            // is used as configured.
            SeverityExploitedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_exploited"), SyslogSeverity.Alert);

            SeverityBlockedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked"), SyslogSeverity.Notice);

            SeverityBlockedPerimeterLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked_perimeter"), SyslogSeverity.Notice);

            SeverityProbedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_probed"), SyslogSeverity.Warning);

            SeveritySuspiciousLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_suspicious"), SyslogSeverity.Warning);

            Logging.GlobalLogger.Debug(() => $"Syslogger created for: {ipAddress}:{port} [{syslogConnectionType}] " +
                                $"facility[{this.Facility}], " +
                                $"Severities: Exploited[{this.SeverityExploitedLevel}], Blocked[{this.SeverityBlockedLevel}], Probed[{this.SeverityProbedLevel}]");

            syslogTarget = syslogTargetLocal;
            return true;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Any change to one of these keys reruns Initialize. That rebuilds the target and
            // severities, or sets Enabled to false if the new settings are rejected.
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

        public void LogExploitedMessage(string message)
        {
            if (Enabled)
            {
                // NLog level Info always passes the Trace rule. The "syslog-facility" and
                // "syslog-severity" properties carry the configured facility and the exploited
                // severity with the event to the target.
                var log = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        { "syslog-facility", Facility },
                        { "syslog-severity", SeverityExploitedLevel }
                    },
                };
                _sysLogger.Log(log);
            }
        }

        public void LogSuspiciousMessage(string message)
        {
            if (Enabled)
            {
                // Same construction as the exploited event, but it uses SeveritySuspiciousLevel.
                var log = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        { "syslog-facility", Facility },
                        { "syslog-severity", SeveritySuspiciousLevel }
                    },
                };
                _sysLogger.Log(log);
            }
        }

        public void LogBlockedMessage(string message)
        {
            if (Enabled)
            {
                // Same construction as the exploited event, but it uses SeverityBlockedLevel.
                var log = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        { "syslog-facility", Facility },
                        { "syslog-severity", SeverityBlockedLevel }
                    },
                };
                _sysLogger.Log(log);
            }
        }

        public void LogBlockedPerimeterMessage(string message)
        {
            if (Enabled)
            {
                // Same construction as the exploited event, but it uses
                // SeverityBlockedPerimeterLevel.
                var log = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        { "syslog-facility", Facility },
                        { "syslog-severity", SeverityBlockedPerimeterLevel }
                    },
                };
                _sysLogger.Log(log);
            }
        }

        public void LogProbedMessage(string message)
        {
            if (Enabled)
            {
                // Same construction as the exploited event, but it uses SeverityProbedLevel.
                var log = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info,
                    Properties =
                    {
                        { "syslog-facility", Facility },
                        { "syslog-severity", SeverityProbedLevel }
                    },
                };
                _sysLogger.Log(log);
            }
        }

        /// <summary>
        /// Treats Unknown as "not configured": it returns defaultValue for Unknown and
        /// connectionType unchanged otherwise. Despite its name, connectionType is a severity
        /// value.
        /// </summary>
        private SyslogSeverity SyslogSeverityValueOrDefault(SyslogSeverity connectionType, SyslogSeverity defaultValue)
        {
            if (connectionType != SyslogSeverity.Unknown)
            {
                return connectionType;
            }

            return defaultValue;
        }

        public void Dispose()
        {
            // The null-conditional calls allow Dispose to run when no target was ever created.
            _logFactory?.Dispose();
            this.SyslogTarget?.Dispose();
            // Unsubscribing stops later configuration changes from rerunning Initialize on a
            // disposed factory.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
