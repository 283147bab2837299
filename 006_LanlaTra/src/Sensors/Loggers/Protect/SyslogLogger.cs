using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LanlaTra.Sensors.Loggers.Protect
{

    /// <summary>
    /// SyslogLogger.
    /// </summary>
    public class SyslogLogger : ISyslogLogger
    {
        private readonly Common.Configurations.IConfiguration _config;

        private readonly IDnsWrap _dnsWrap;
        private NLog.Logger _sysLogger;

        private readonly LogFactory _logFactory;


        /// <summary>
        /// Gets a value indicating whether [enabled].
        /// </summary>
        /// <value><c>true</c> if [enabled]; otherwise, <c>false</c>.</value>
        public bool Enabled { get; private set; }

        /// <summary>
        /// Gets the type of the syslog.
        /// </summary>
        /// <value>The type of the syslog.</value>
        public SyslogTarget SyslogTarget { get; private set; }

        /// <summary>
        /// Gets the facility.
        /// </summary>
        /// <value>The facility.</value>
        public SyslogFacility Facility { get; private set; }

        /// <summary>
        /// Gets the severity exploited level.
        /// </summary>
        /// <value>The severity exploited level.</value>
        public SyslogSeverity SeverityExploitedLevel { get; private set; }

        /// <summary>
        /// Gets the severity blocked level.
        /// </summary>
        /// <value>The severity blocked level.</value>
        public SyslogSeverity SeverityBlockedLevel { get; private set; }

        /// <summary>
        /// Gets the severity blocked perimeter level.
        /// </summary>
        /// <value>The severity blocked perimeter level.</value>
        public SyslogSeverity SeverityBlockedPerimeterLevel { get; private set; }

        /// <summary>
        /// Gets the severity probed level.
        /// </summary>
        /// <value>The severity probed level.</value>
        public SyslogSeverity SeverityProbedLevel { get; private set; }

        /// <summary>
        /// Gets the severity suspicious level.
        /// </summary>
        /// <value>The severity suspicious level.</value>
        public SyslogSeverity SeveritySuspiciousLevel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sensors.Loggers.Protect.SyslogLogger" /> class.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="dnsWrap">The DNS wrap.</param>
        public SyslogLogger(Common.Configurations.IConfiguration config, IDnsWrap dnsWrap)
        {
            _config = config;
            _dnsWrap = dnsWrap;
            _logFactory = new LogFactory();

            Initialize();

            config.ConfigChanged += ConfigChanged;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
            // Both the product-wide protect switch and the syslog switch must be on, and either
            // one off stops all sending. Re-running this on a config change keeps the old target
            // and logger but clears Enabled, so no message goes out until a valid configuration
            // returns.
            if (!_config.GetBoolValue("protect.enable") || !_config.GetBoolValue("agent.security_logger.syslog.enable"))
            {
                Enabled = false;
                Common.Logs.Logging.LogDebug(() => "Syslog is disabled.");
                return;
            }

            // On failure Enabled goes false but _sysLogger keeps any earlier logger; every Log*
            // method checks Enabled first, so the stale logger is never reached.
            if (TryCreateSyslogTarget(out SyslogTarget syslogTarget))
            {
                SyslogTarget = syslogTarget;

                // A new LoggingConfiguration is built on each call, and ReconfigExistingLoggers
                // makes loggers already handed out pick up the new target rather than keep the old
                // one.
                var loggingConfig = new LoggingConfiguration();
                loggingConfig.AddTarget("syslog", SyslogTarget);

                // Trace is the lowest NLog level, so the rule passes every event; the syslog
                // severity travels in the event properties, not in the NLog level.
                var loggingRule = new LoggingRule("*", LogLevel.Trace, SyslogTarget);
                loggingConfig.LoggingRules.Add(loggingRule);
                _logFactory.Configuration = loggingConfig;
                _logFactory.ReconfigExistingLoggers();
                // The logger comes from the private _logFactory, not the global NLog manager, so
                // these events reach only the syslog target and never the agent's own log targets.
                _sysLogger = _logFactory.GetLogger("syslog", typeof(SyslogTarget));
                Enabled = true;
            }
            else
            {
                Common.Logs.Logging.LogDebug(() => "Invalid syslog settings.  Syslog is disabled.");
                Enabled = false;
            }
        }

        /// <summary>
        /// Tries to create syslog target.
        /// </summary>
        /// <param name="syslogTarget">The syslog target.</param>
        /// <returns>
        ///   <c>true</c> if [is with valid settings] [the specified syslog target]; otherwise, <c>false</c>.
        /// </returns>
        private bool TryCreateSyslogTarget(out SyslogTarget syslogTarget)
        {
            // Null until every check passes, so a false return always leaves the out value null.
            syslogTarget = null;
            IPAddress ipAddress;

            var serverValue = _config.GetStringValue("agent.security_logger.syslog.ip");

            if (string.IsNullOrEmpty(serverValue))
            {
                Common.Logs.Logging.LogError("Syslog is set with an empty server address.");
                return false;
            }

            // A literal IP is used as is; only a non-IP string is checked as a host name and
            // resolved through _dnsWrap.
            if (IPAddress.TryParse(serverValue, out IPAddress address))
            {
                ipAddress = address;
            }
            else
            {
                // CheckHostName screens out malformed text before any DNS lookup is tried, so a
                // bad value fails without a network call.
                if (Uri.CheckHostName(serverValue) != UriHostNameType.Unknown &&
                    _dnsWrap.TryGetIpAddressForHost(serverValue, out address))
                {
                    ipAddress = address;
                }
                else
                {
                    Common.Logs.Logging.LogError(() => $"Syslog is set with address '{serverValue}' which is an invalid hostname or IP Address");
                    return false;
                }
            }

            // 514 is the standard syslog port. Zero or a negative value falls back to it, while
            // values above 65535 are passed through and IPEndPoint will throw on them.
            var port = 514;       // setting default port value
            var serverPort       = _config.GetIntValue("agent.security_logger.syslog.port");
            if (serverPort <= 0)
            {
                Common.Logs.Logging.LogWarning("Syslog is enabled with an invalid port - {0} using default port 514", serverPort);
            }
            else
            {
                port = serverPort;
            }

            // The transport is UDP unless a TCP connection type is configured, which switches it
            // to TCP below.
            var protocol         = ProtocolType.Udp;

            // setting default facility code value 
            Facility             = SyslogFacility.Local3;      // Local Use 3 -this value should be used for non OS system message

            // Text that is not an integer is ignored without a message and keeps Local3.
            var facilityCodeValue = _config.GetStringValue("agent.security_logger.syslog.facility");
            if (string.IsNullOrWhiteSpace(facilityCodeValue))
            {
                Common.Logs.Logging.LogInfo(() => $"Syslog FacilityCode was not supplied. The facility code will be set to the default: Local3 [19]");
            }
            else
            {
                // Syslog facilities run 0 to 23. The code is multiplied by 8 in the PRI header, so
                // 23 at most keeps the header valid.
                if (int.TryParse(facilityCodeValue, out int facilityCode))
                {
                    // value should be within the range valid facility code values: [ 0 - 23 ]
                    if (facilityCode < 0 || facilityCode > 23)
                    {
                        Common.Logs.Logging.LogWarning(() =>
                            $"Invalid Syslog FacilityCode supplied, valid range [0 - 23]: supplied [{facilityCode}]. The facility code will be set to the default: Local3 [19]");
                    }
                    else
                    {
                        Facility = (SyslogFacility) facilityCode;
                    }
                }
            }

            var syslogConnectionType = _config.GetSyslogConnectionTypeValue("agent.security_logger.syslog.connection_type");
            var useSsl = SyslogConnectionType.TCP_SSL == syslogConnectionType;
            if (useSsl || SyslogConnectionType.TCP == syslogConnectionType)
            {
                protocol = ProtocolType.Tcp;
            }

            // NotSupplied means the setting was left blank, and the fixed default for each event
            // kind is used instead.
            SeverityExploitedLevel = SyslogSeverityValueOrDefault(
                connectionType: _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_exploited"),
                defaultValue: SyslogSeverity.Alert);
            SeverityBlockedLevel = SyslogSeverityValueOrDefault(
                connectionType: _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked"),
                defaultValue: SyslogSeverity.Notice);
            SeverityBlockedPerimeterLevel = SyslogSeverityValueOrDefault(
                connectionType: _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_blocked_perimeter"),
                defaultValue: SyslogSeverity.Notice);
            SeverityProbedLevel = SyslogSeverityValueOrDefault(
                connectionType: _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_probed"),
                defaultValue: SyslogSeverity.Warning);
            SeveritySuspiciousLevel = SyslogSeverityValueOrDefault(
                connectionType: _config.GetSyslogSeverityValue("agent.security_logger.syslog.severity_suspicious"),
                defaultValue: SyslogSeverity.Warning);

            // The Layout holds only the message; the <PRI> header is added in Write, so adding a
            // header here would send it twice.
            syslogTarget = new SyslogTarget(ipAddress, port, protocol, useSsl)
            {
                Layout = "${message}"
            };

            // The perimeter and suspicious severities are set above but are not part of this debug
            // line.
            Common.Logs.Logging.LogDebug(() =>
                $"Syslogger created for: {ipAddress}:{port} " +
                $"[{syslogConnectionType}] facility[{Facility}], " +
                $"Severities: Exploited[{SeverityExploitedLevel}], Blocked[{SeverityBlockedLevel}], Probed[{SeverityProbedLevel}]");

            return true;
        }

        /// <summary>
        /// Configurations the changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        /// The <see cref="ConfigValuesChangedEventArgs"/> instance containing the event data.
        /// </param>
        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only syslog keys trigger a rebuild. A change to protect.enable alone is not listed,
            // so it takes effect only when one of these keys also changes.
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
        /// Logs the exploited message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogExploitedMessage(string message)
        {
            if (Enabled)
            {
                var sysLogEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                // Facility and severity are passed as event properties because SyslogTarget.Write
                // reads these exact key strings and casts them back to their enums; renaming a key
                // silently falls back to its default.
                sysLogEvent.Properties.Add("syslog-facility", Facility);
                sysLogEvent.Properties.Add("syslog-severity", SeverityExploitedLevel);

                // Level Info is fixed for all five kinds; only the syslog-severity property tells
                // them apart on the wire.
                _sysLogger.Log(sysLogEvent);
            }
        }

        /// <summary>
        /// Logs the suspicious message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogSuspiciousMessage(string message)
        {
            if (Enabled)
            {
                var sysLogEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                sysLogEvent.Properties.Add("syslog-facility", Facility);
                sysLogEvent.Properties.Add("syslog-severity", SeveritySuspiciousLevel);

                _sysLogger.Log(sysLogEvent);
            }
        }

        /// <summary>
        /// Logs the blocked message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogBlockedMessage(string message)
        {
            if (Enabled)
            {
                var sysLogEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                sysLogEvent.Properties.Add("syslog-facility", Facility);
                sysLogEvent.Properties.Add("syslog-severity", SeverityBlockedLevel);

                _sysLogger.Log(sysLogEvent);
            }
        }

        /// <summary>
        /// Logs the blocked perimeter message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogBlockedPerimeterMessage(string message)
        {
            if (Enabled)
            {
                var sysLogEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                sysLogEvent.Properties.Add("syslog-facility", Facility);
                sysLogEvent.Properties.Add("syslog-severity", SeverityBlockedPerimeterLevel);

                _sysLogger.Log(sysLogEvent);
            }
        }


        /// <summary>
        /// Logs the probed message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogProbedMessage(string message)
        {
            if (Enabled)
            {
                var sysLogEvent = new LogEventInfo()
                {
                    Message = message,
                    Level = LogLevel.Info
                };
                sysLogEvent.Properties.Add("syslog-facility", Facility);
                sysLogEvent.Properties.Add("syslog-severity", SeverityProbedLevel);

                _sysLogger.Log(sysLogEvent);
            }
        }

        /// <summary>
        /// Syslog protocol SyslogSeverity or default.
        /// </summary>
        /// <param name="connectionType">Type of the connection.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns></returns>
        private SyslogSeverity SyslogSeverityValueOrDefault(SyslogSeverity connectionType, SyslogSeverity defaultValue)
        {
            // The parameter name says connection type, but it holds the configured severity, and
            // it is returned unless it is NotSupplied.
            return connectionType == SyslogSeverity.NotSupplied ? defaultValue : connectionType;
        }

    }


    /// <summary>
    /// Syslog Target Object for the logging
    /// </summary>
    [Target("SyslogTarget")]
    public class SyslogTarget : TargetWithLayout
    {
        /// <summary>
        /// Gets the ip address.
        /// </summary>
        /// <value>The ip address.</value>
        public IPAddress IpAddress { get; private set; }

        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; private set; }

        /// <summary>
        /// Gets the ip end point.
        /// </summary>
        /// <value>The ip end point.</value>
        public IPEndPoint IpEndPoint
        { get; private set; }

        /// <summary>
        /// Gets the UDP client.
        /// </summary>
        /// <value>The UDP client.</value>
        public UdpClient UdpClient { get; private set; }

        /// <summary>
        /// Gets the TCP client.
        /// </summary>
        /// <value>The TCP client.</value>
        public TcpClient TcpClient { get; private set; }


        /// <summary>
        /// Gets the protocol.
        /// </summary>
        /// <value>The protocol.</value>
        public ProtocolType Protocol { get; private set; }

        /// <summary>
        /// The flag indicates whether support Ssl while using Tcp protocol
        /// </summary>
        public bool UseSsl { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sensors.Loggers.Protect.SyslogTarget" /> class.
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        /// <param name="port">The port.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="useSsl">Whether Ssl is used with the Tcp protocol.</param>
        public SyslogTarget(IPAddress ipAddress, int port, ProtocolType protocol, bool useSsl)
        {
            IpAddress = ipAddress;
            Port = port;
            IpEndPoint = new IPEndPoint(IpAddress, port);
            Protocol = protocol;
            UseSsl = useSsl;

            // Only the client for the chosen protocol is created; the other property stays null,
            // and SendMessage uses the matching one only.
            if (protocol == ProtocolType.Udp)
            {
                UdpClient = new UdpClient(ipAddress.AddressFamily);
            }
            else if (protocol == ProtocolType.Tcp)
            {
                TcpClient = new TcpClient();
            }
        }

        /// <summary>
        /// Writes the operation.
        /// </summary>
        /// <param name="logEvent">The log event.</param>
        protected override void Write(LogEventInfo logEvent)
        {
            // The event is rebuilt from the formatted message only, so the layout renders plain
            // text without the incoming properties.
            var sysLogEvent = new LogEventInfo(logEvent.Level, logEvent.LoggerName, logEvent.FormattedMessage);

            // The casts expect the exact enum types; a property stored as an int or a string under
            // these keys would throw InvalidCastException.
            var messageSeverity = logEvent.Properties.ContainsKey("syslog-severity") ?
                (SyslogSeverity)logEvent.Properties["syslog-severity"] :
                SyslogSeverity.Debug;  // setting sysLogEvent Default severity as 'Debug' when none is supplied in the log event properties
            var messageFacility = logEvent.Properties.ContainsKey("syslog-facility") ?
                (SyslogFacility)logEvent.Properties["syslog-facility"] :
                SyslogFacility.Local3;  // setting sysLogEvent default facility code as 'Local3' when none is supplied in the log event properties

            var msg = BuildSyslogMessage(messageFacility, messageSeverity, Layout.Render(sysLogEvent));
            Common.Logs.Logging.LogDebug(() => $"Sending syslog message: {msg}");

            // ASCII turns every non-ASCII character in the message into '?'.
            var sendBuf = Encoding.ASCII.GetBytes(msg);

            SendMessage(sendBuf);
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="msg">The message.</param>
        private void SendMessage(byte[] msg)
        {
            switch (Protocol)
            {
                case ProtocolType.Tcp:
                    // One connection is made per message and closed right after the write.
                    Stream stream = null;
                    try
                    {
                        TcpClient.Connect(IpAddress, Port);
                        if (UseSsl)
                        {
                            var sslStream = new SslStream(TcpClient.GetStream());
                            stream = sslStream;
                            // The certificate is checked against the IP address text, because the host
                            // name was resolved to an IP before the target was built.
                            sslStream.AuthenticateAsClient(IpAddress.ToString());
                        }
                        else
                        {
                            stream = TcpClient.GetStream();
                        }
                        stream.Write(msg, 0, msg.Length);
                    }
                    finally
                    {
                        stream?.Close();
                        TcpClient.Close();
                        // A closed TcpClient cannot connect again, so a new one is prepared for the
                        // next write.
                        TcpClient = new TcpClient();
                    }
                    break;
                case ProtocolType.Udp:
                    // One datagram per message and no connection; send failures surface as
                    // exceptions to NLog.
                    UdpClient.Send(msg, msg.Length, IpEndPoint);
                    break;
                default:
                    Common.Logs.Logging.LogError("Protocol '{0}' is not supported.", Protocol);
                    break;
            }
        }

        /// <summary>
        /// Builds the syslog formatted message.
        /// </summary>
        /// <returns>The formatted syslog message</returns>
        private static string BuildSyslogMessage(SyslogFacility facility, SyslogSeverity priority, string body)
        {
            // PRI = facility * 8 + severity. For example Local3 (19) with Alert (1) gives 19*8+1 =
            // 153, so the header is "<153>".
            var pri = ((int)facility * 8) + (int)priority;

            // The invariant culture keeps the number as plain ASCII digits whatever the thread
            // culture is.
            var ret = $"<{pri.ToString(CultureInfo.InvariantCulture)}>{body}{Environment.NewLine}";

            return ret;
        }

    }
}
