/*
 * Sends protect security events to a syslog server through a private NLog LogFactory with a single
 * SyslogTarget. Initialize reads the protect and syslog settings, and TryCreateSyslogTarget turns
 * them into an address, port, protocol, facility and five per-event severities. When that
 * succeeds, a catch-all rule routes every logger of the factory to the target. Each Log...Message
 * method sends one event tagged with the facility and the matching severity. The constructor
 * subscribes to configuration changes so that edits to syslog keys rebuild the setup, and Dispose
 * removes that subscription.
 */
#region

using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.Wrappers;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;
using LogLevel = NLog.LogLevel;
using LanlaTra.Sensors.Loggers.Protect;

#endregion

namespace LanlaTra.Product.Protect.Loggers
{
    public class SyslogLogger : ISyslogLogger
    {
        readonly IConfiguration _config;
        readonly IDnsWrap _dnsWrap;
        /// <summary>
        /// Assigned only when a target was built; the Log methods check Enabled first so they don't
        /// use it while it is unset.
        /// </summary>
        Logger _sysLogger;
        /// <summary>
        /// A separate NLog factory, so replacing its configuration affects only syslog output and
        /// not the product's other logs.
        /// </summary>
        readonly LogFactory _logFactory;
        
        public bool Enabled { get; private set; }
        public SyslogTarget SyslogTarget { get; private set; }
        public SyslogFacility Facility { get; private set; }

        /// <summary>
        /// Severities sent with each event type; each falls back to a default when its setting is
        /// Unknown.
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

            // Subscribed after the first Initialize, so the constructor does the initial setup and
            // later changes rerun it.
            config.ConfigChanged += OnConfigChanged;
        }

        void Initialize()
        {
            bool isEnabled = _config.GetBoolValue("protect.enable");
            // Syslog requires both protect.enable and the syslog enable key to be true.
            bool syslogEnabled = isEnabled && _config.GetBoolValue("agent.security_logger.syslog.enable");

            if (!syslogEnabled)
            {
                Logging.GlobalLogger.Debug(() => "Syslog is disabled.");
                Enabled = false;
                return;
            }

            if (TryCreateSyslogTarget(out SyslogTarget target))
            {
                SyslogTarget = target;

                var logConfig = new LoggingConfiguration()
                {
                    DefaultCultureInfo = CultureInfo.InvariantCulture
                };

                // Rule "*" at Trace sends every logger of this factory at every level to the
                // target; the Log methods always use Info.
                var rule = new LoggingRule("*", NLog.LogLevel.Trace, SyslogTarget);
                logConfig.LoggingRules.Add(rule);


                logConfig.AddTarget("syslog", SyslogTarget);

                _logFactory.Configuration = logConfig;
                // Reconfiguring existing loggers lets a _sysLogger from an earlier Initialize pick
                // up the new configuration.
                _logFactory.ReconfigExistingLoggers();
                _sysLogger = _logFactory.GetLogger("syslog", typeof(SyslogTarget));

                Enabled = true;
            }
            else
            {
                Logging.GlobalLogger.Debug(() => "Invalid syslog settings.  Syslog is disabled.");
                Enabled = false;
            }
        }

        bool TryCreateSyslogTarget(out SyslogTarget syslogTarget)
        {
            string ip = _config.GetStringValue("agent.security_logger.syslog.ip");

            if (string.IsNullOrEmpty(ip))
            {
                Logging.GlobalLogger.Error("Syslog is set with an empty server address.");
                syslogTarget = null;
                return false;
            }

            IPAddress ipAddress;

            // A literal IPv4 or IPv6 address is used as is, a DNS-style name is resolved through
            // _dnsWrap, and anything else, such as text with spaces, is rejected.
            if (IPAddress.TryParse(ip, out ipAddress))
            {
                // IP Address supplied, no need to perform host resolution
            }
            else if (Uri.CheckHostName(ip) == UriHostNameType.Dns)
            {
                if (_dnsWrap.TryGetIpAddressForHost(ip, out ipAddress))
                {
                    // host resolution successful
                }
                else
                {
                    Logging.GlobalLogger.Error($"Syslog is set with address '{ip}' which is an invalid hostname or IP Address");
                    syslogTarget = null;
                    return false;
                }
            }
            else
            {
                Logging.GlobalLogger.Error($"Syslog is set with address '{ip}' which is an invalid hostname or IP Address");
                syslogTarget = null;
                return false;
            }

            int port = 514;

            int syslogPort = _config.GetIntValue("agent.security_logger.syslog.port");

            // Zero or negative values fall back to 514; positive values are used as given, so 6514
            // stays 6514.
            if (syslogPort <= 0)
            {
                Logging.GlobalLogger.Warn("Syslog is enabled with an invalid port - {0} using default port 514", syslogPort);
            }
            else
            {
                port = syslogPort;
            }

            var protocol = ProtocolType.Udp; // an encrypted connection switches it to TCP below

            // default is Local3 - 19.
            Facility = SyslogFacility.Local3;
            // A blank value keeps Local3 and logs an info message. A number from 0 to 23 is cast
            // straight to SyslogFacility, so "16" becomes facility 16. Out-of-range numbers log a
            // warning and keep Local3, and non-numeric text keeps Local3 with no message.
            string facilityCode = _config.GetStringValue("agent.security_logger.syslog.facility");

            if (string.IsNullOrWhiteSpace(facilityCode))
            {
                Logging.GlobalLogger.Info(() => "Syslog FacilityCode was not supplied. The facility code will be set to the default: Local3 [19]");
            }
            else if (int.TryParse(facilityCode, out int code))
            {
                if (code < 0 || code > 23)
                {
                    Logging.GlobalLogger.Warn("Invalid Syslog FacilityCode supplied, valid range [0 - 23]: supplied [{0}]. The facility code will be set to the default: Local3 [19]", code);
                }
                else
                {
                    Facility = (SyslogFacility)code;
                }
            }

            SyslogConnectionType syslogConnectionType = _config.GetSyslogConnectionTypeValue("agent.security_logger.syslog.connection_type");

            // Each severity comes from its own key, and Unknown, meaning not configured, takes the
            // default shown; for example, an unset exploited severity becomes Alert.
            SeverityExploitedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_exploited"), SyslogSeverity.Alert);
            SeverityBlockedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked"), SyslogSeverity.Notice);
            SeverityBlockedPerimeterLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked_perimeter"), SyslogSeverity.Notice);
            SeverityProbedLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_probed"), SyslogSeverity.Warning);
            SeveritySuspiciousLevel = SyslogSeverityValueOrDefault(_config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_suspicious"), SyslogSeverity.Warning);

            // Only Encrypted switches to TCP; every other connection type keeps UDP.
            bool encrypted = (syslogConnectionType == SyslogConnectionType.Encrypted);
            if (encrypted)
            {
                protocol = ProtocolType.Tcp;
            }

            // The layout renders only the message text; facility and severity reach the target as
            // event properties set by the Log methods.
            Layout layout = Layout.FromString("${message}");

            syslogTarget = new SyslogTarget(ipAddress, port, protocol, encrypted)
            {
                Layout = layout
            };

            Logging.GlobalLogger.Debug(() => $"Syslogger created for: {ipAddress}:{port} " +
                                             $"[{syslogConnectionType}] facility[{Facility}], " +
                                             $"Severities: Exploited[{SeverityExploitedLevel}], " +
                                             $"Blocked[{SeverityBlockedLevel}], " +
                                             $"Probed[{SeverityProbedLevel}]");

            return true;
        }

        void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only syslog keys trigger a rebuild; a change to protect.enable alone does not rerun
            // Initialize.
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
                // A rebuild that fails or finds syslog disabled sets Enabled to false, so the Log
                // methods stop sending.
                Initialize();
            }
        }

        public void LogExploitedMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Every event goes out at NLog Info so it passes the rule; the syslog severity comes
            // from the property set below, not from this level.
            var eventInfo = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info
            };

            // These two properties carry the facility and severity for this single event to the
            // target.
            eventInfo.Properties["syslog-facility"] = Facility;
            eventInfo.Properties["syslog-severity"] = SeverityExploitedLevel;

            _sysLogger.Log(eventInfo);
        }

        public void LogSuspiciousMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Same shape as the exploited event, tagged with SeveritySuspiciousLevel.
            var eventInfo = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info
            };

            eventInfo.Properties["syslog-facility"] = Facility;
            eventInfo.Properties["syslog-severity"] = SeveritySuspiciousLevel;

            _sysLogger.Log(eventInfo);
        }

        public void LogBlockedMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Tagged with SeverityBlockedLevel, which defaults to Notice.
            var eventInfo = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info
            };

            eventInfo.Properties["syslog-facility"] = Facility;
            eventInfo.Properties["syslog-severity"] = SeverityBlockedLevel;

            _sysLogger.Log(eventInfo);
        }

        public void LogBlockedPerimeterMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Kept apart from blocked events so perimeter blocks can get their own severity, which
            // also defaults to Notice.
            var eventInfo = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info
            };

            eventInfo.Properties["syslog-facility"] = Facility;
            eventInfo.Properties["syslog-severity"] = SeverityBlockedPerimeterLevel;

            _sysLogger.Log(eventInfo);
        }

        public void LogProbedMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Tagged with SeverityProbedLevel, which defaults to Warning.
            var eventInfo = new LogEventInfo
            {
                Message = message,
                Level = LogLevel.Info
            };

            eventInfo.Properties["syslog-facility"] = Facility;
            eventInfo.Properties["syslog-severity"] = SeverityProbedLevel;

            _sysLogger.Log(eventInfo);
        }

        /// <summary>
        /// Example: severity_probed left unset reads as Unknown, so Warning is returned.
        /// </summary>
        SyslogSeverity SyslogSeverityValueOrDefault(SyslogSeverity connectionType, SyslogSeverity defaultValue)
        {
            // The parameter holds a severity despite its name. Unknown means "not configured".
            return connectionType != SyslogSeverity.Unknown ? connectionType : defaultValue;
        }

        public void Dispose()
        {
            // Unsubscribing keeps later config changes from running Initialize against the
            // disposed factory.
            _logFactory?.Dispose();
            SyslogTarget?.Dispose();
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
