#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using DalteNo.Logs.Logging;
using DalteNo.TeamServerMessages.Protect.Syslog;
using JetBrains.Annotations;
using NLog;
using NLog.Targets;

#endregion

// ReSharper disable once CheckNamespace
namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// NLog target registered as "SyslogTarget". Each logged event is sent as one syslog message
    /// over UDP or TCP, and TCP can be wrapped in TLS.
    /// </summary>
    [UsedImplicitly]
    [Target("SyslogTarget")]
    public class SyslogTarget : TargetWithLayout
    {
        /// <summary>
        /// The host IP address, e.g. 127.0.0.1 or ::1
        /// </summary>
        [NotNull]
        public IPAddress IpAddress { get; private set; }

        /// <summary>
        /// The host port, e.g. 514 (standard for syslog)
        /// </summary>

        public int Port { get; private set; }

        /// <summary>
        /// The endpoint
        /// </summary>
        [NotNull]
        public IPEndPoint IpEndPoint { get; private set; }

        /// <summary>
        /// The UDP client connection
        /// </summary>
        public UdpClient UdpClient { get; private set; }

        /// <summary>
        /// The TCP client connection
        /// </summary>
        public TcpClient TcpClient { get; private set; }

        public ProtocolType Protocol { get; private set; }

        public bool UseSsl { get; private set; }

        /// <summary>
        /// Construct syslog target.
        /// </summary>
        /// <param name="ipAddress">The host IP address, e.g. 127.0.0.1 or ::1</param>
        /// <param name="port">The host port, e.g. 514 (standard for syslog)</param>
        /// <param name="protocol">TCP or UDP</param>
        /// <param name="useSsl">Bool value for ssl connection</param>
        [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
        public SyslogTarget(IPAddress ipAddress, int port, ProtocolType protocol, bool useSsl)
        {
            IpAddress = ipAddress;
            Port = port;
            UseSsl = useSsl;
            IpEndPoint = new IPEndPoint(IpAddress, port);

            // Only the client for the chosen protocol is created and the other stays null, so
            // Protocol alone decides which one SendMessage uses.
            if (protocol is ProtocolType.Udp)
            {
                // The socket takes the target's address family so that an IPv6 address such as ::1
                // can be reached as well as IPv4.
                UdpClient = new UdpClient(ipAddress.AddressFamily);
            }

            Protocol = protocol;

            if (protocol is ProtocolType.Tcp)
            {
                TcpClient = new TcpClient();
            }
        }

        /// <summary>
        /// Send log to tcp/udp endpoint.
        /// </summary>
        /// <param name="logEvent">Message log</param>
        protected override void Write(LogEventInfo logEvent)
        {
            // Only the level, logger name and formatted text are copied, so the layout renders
            // without the original event's properties.
            var message = new LogEventInfo(logEvent.Level, logEvent.LoggerName, logEvent.FormattedMessage);
            // The properties must hold the enum types themselves, because unboxing any other type
            // throws. If a property is missing, severity is Debug and facility is Local3.
            var severity = logEvent.Properties.ContainsKey("syslog-severity")
                ? (SyslogSeverity)logEvent.Properties["syslog-severity"]
                : SyslogSeverity.Debug;
            var facility = logEvent.Properties.ContainsKey("syslog-facility")
                ? (SyslogFacility)logEvent.Properties["syslog-facility"]
                : SyslogFacility.Local3;
            byte[] bytes;

            string msg;

            msg = BuildSyslogMessage(facility, severity, Layout.Render(message));
            GlobalLogger.Debug(() => $"Sending syslog message: {msg}");

            // Encoding.ASCII replaces each non-ASCII character with '?'.
            bytes = Encoding.ASCII.GetBytes(msg);
            SendMessage(bytes);
        }

        private void SendMessage([NotNull] byte[] msg)
        {
            switch (Protocol)
            {
                case ProtocolType.Tcp:
                    // Each TCP message opens its own connection. A closed TcpClient cannot connect
                    // again, so a new one is created for the next call.
                    Stream tcpStream = null;
                    try
                    {
                        TcpClient.Connect(IpAddress, Port);
                        tcpStream = UseSsl is false ? TcpClient.GetStream() : (Stream)new SslStream(TcpClient.GetStream());
                        (tcpStream as SslStream)?.AuthenticateAsClient(IpAddress.ToString());
                        tcpStream.Write(msg, 0, msg.Length);
                    }
                    finally
                    {
                        tcpStream?.Close();
                        TcpClient.Close();
                        TcpClient = new TcpClient();
                    }
                    break;
                case ProtocolType.Udp:
                    var bytes = UdpClient.Send(msg, msg.Length, IpEndPoint);
                    break;
                default:
                    // With any other protocol the message is logged as an error and dropped.
                    GlobalLogger.Error("Protocol '{0}' is not supported.", Protocol);
                    return;
            }
        }

        #region Helper methods

        /// <summary>
        /// PRI is facility * 8 + severity, e.g. facility 1 with severity 3 gives "&lt;11&gt;". The
        /// body follows PRI directly, and Environment.NewLine ends each message in a TCP stream.
        /// </summary>
        [NotNull]
        private static string BuildSyslogMessage(SyslogFacility facility, SyslogSeverity priority, [NotNull] string body)
        {
            // Represents the total value for this syslog message
            var rawPri = (int)facility * 8 + (int)priority;

            // Create the "PRI" value for the syslog protocol header
            var pri = "<" + rawPri.ToString(CultureInfo.InvariantCulture) + ">";

            // Build syslog message
            return pri + body + Environment.NewLine;
        }

        #endregion
    }
}
