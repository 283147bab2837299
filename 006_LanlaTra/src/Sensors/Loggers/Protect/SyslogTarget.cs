/*
 * Sends NLog events to a syslog server over UDP or TCP, with optional TLS on TCP. The constructor
 * stores the endpoint, the facility and the severity for each log level, and creates only the
 * client for the chosen protocol. Write splits each formatted event into lines, renders each line
 * through the target's Layout, prefixes a syslog priority and sends it. TCP opens and closes a
 * connection for every line, while UDP sends one datagram per line.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;

using NLog;
using NLog.Targets;

using DalteNo.TeamServerMessages.Protect;

using DalteNo.Utilities;

namespace LanlaTra.Sensors.Loggers.Protect {
    [Target("SyslogTarget")]
    public class SyslogTarget : TargetWithLayout {
        public IPAddress IpAddress { get; private set; }
        public int Port { get; private set; }
        public IPEndPoint IpEndPoint { get; private set; }
        /// <summary>
        /// These are the severities assigned to Fatal, Error and Warn events respectively, as
        /// chosen in GetSyslogSeverity.
        /// </summary>
        public SyslogSeverity SeverityExploitedLevel { get; private set; }
        public SyslogSeverity SeverityBlockedLevel { get; private set; }
        public SyslogSeverity SeverityProbedLevel { get; private set; }
        public UdpClient UdpClient { get; private set; }
        public TcpClient TcpClient { get; private set; }
        public SyslogFacility Facility { get; private set; }
        public ProtocolType Protocol { get; private set; }

        public bool UseSsl { get; private set; }

        public SyslogTarget(
            IPAddress ipAddress,
            int port,
            ProtocolType protocol,
            bool useSsl,
            SyslogFacility facility,
            SyslogSeverity exploitLevel,
            SyslogSeverity blockLevel,
            SyslogSeverity probeLevel) {
            this.IpAddress = ipAddress;
            this.Port = port;
            this.IpEndPoint = new IPEndPoint(this.IpAddress, port);
            this.Protocol = protocol;
            this.UseSsl = useSsl;
            this.Facility = facility;
            this.SeverityExploitedLevel = exploitLevel;
            this.SeverityBlockedLevel = blockLevel;
            this.SeverityProbedLevel = probeLevel;

            // Any protocol other than Udp or Tcp gets no client, and every send then falls through
            // to the error log in SendMessage.
            if (this.Protocol == ProtocolType.Udp) {
                this.UdpClient = new UdpClient(ipAddress.AddressFamily);
            }
            else if (this.Protocol == ProtocolType.Tcp) {
                this.TcpClient = new TcpClient();
            }
        }

        protected override void Write(LogEventInfo logEvent) {
            // the FormattedMessage gets passed through the Layout inside this Log, but it needs to be
            // broken out into separate lines and each shipped to the log server
            string[] lines = logEvent.FormattedMessage.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Splitting on both '\r' and '\n' and removing empty entries turns "a\r\n\r\nb" into
            // two lines, "a" and "b", so an all-blank message sends nothing.
            foreach (string s in lines) {
                LogEventInfo lineLogEvent = new LogEventInfo(logEvent.Level, logEvent.LoggerName, s);
                // Severity comes from the original event's level, so every line of one event
                // carries the same priority.
                var bytes = BuildSyslogMessage(this.Facility, GetSyslogSeverity(logEvent.Level), this.Layout.Render(lineLogEvent));
                this.SendMessage(bytes);
            }
        }

        private void SendMessage(byte[] msg) {
            switch (this.Protocol) {
                case ProtocolType.Tcp:
                    Stream stream = null;
                    try {
                        // Any exception from connecting, the TLS handshake or the write propagates
                        // after the finally block has closed the stream and the client.
                        this.TcpClient.Connect(this.IpAddress, this.Port);
                        if (this.UseSsl) {
                            var sslStream = new SslStream(this.TcpClient.GetStream());
                            // The IP address string is passed as the target host name for the TLS
                            // handshake.
                            sslStream.AuthenticateAsClient(this.IpAddress.ToString());
                            stream = sslStream;
                        } else {
                            stream = this.TcpClient.GetStream();
                        }

                        stream.Write(msg, 0, msg.Length);
                    } finally {
                        if (stream != null) {
                            stream.Close();
                        }
                        this.TcpClient.Close();
                        // Replaced after every attempt, so the next call always starts with a
                        // fresh client.
                        this.TcpClient = new TcpClient();
                    }
                    break;
                case ProtocolType.Udp:
                    // Sent without a connection to IpEndPoint, one datagram per line.
                    this.UdpClient.Send(msg, msg.Length, this.IpEndPoint);
                    break;
                default:
                    // The message is dropped after this error is logged.
                    Logging.LogError("Protocol '{0}' is not supported.", this.Protocol);
                    break;
            }
        }

        /// <summary>
        /// Fatal, Error and Warn map to the exploited, blocked and probed severities, and every
        /// other level, including Info and Debug, maps to Information.
        /// </summary>
        private SyslogSeverity GetSyslogSeverity(LogLevel logLevel) {
            if (logLevel == LogLevel.Fatal) {
                return this.SeverityExploitedLevel;
            }
            if (logLevel == LogLevel.Error) {
                return this.SeverityBlockedLevel;
            }
            if (logLevel == LogLevel.Warn) {
                return this.SeverityProbedLevel;
            }
            return SyslogSeverity.Information;
        }

        /// <summary>
        /// RFC 5424 based message creation
        /// </summary>
        /// <param name="facility"></param>
        /// <param name="priority"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        private static byte[] BuildSyslogMessage(SyslogFacility facility, SyslogSeverity priority, string body) {
            // For the PRI value, a facility of 1 with severity 3 gives 1*8+3 = 11, so the message
            // starts with "<11>".
            int encodedPriority = ((int)facility * 8) + (int)priority;

            // PRI HEADER [SD-ELEMENT] [MSG]
            string header = "<" + encodedPriority.ToString(CultureInfo.InvariantCulture) + ">";
            var msg = header + body + Environment.NewLine;

            // Encoding.ASCII replaces any character outside ASCII with '?'.
            return Encoding.ASCII.GetBytes(msg);
        }
    }
}
