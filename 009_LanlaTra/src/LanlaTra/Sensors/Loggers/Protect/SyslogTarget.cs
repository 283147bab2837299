using NLog.Targets;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// This class is designed to create a target for logging to a syslog-server over the net.
    /// </summary>
    [Target("SyslogTarget")]
    public class SyslogTarget : TargetWithLayout
    {
        /// <summary>
        /// Gets the IP address of the syslog server
        /// </summary>
        public IPAddress IpAddress { get; private set; }

        /// <summary>
        /// Gets the port of the syslog server
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Gets the IP endpoint of the syslog server
        /// </summary>
        public IPEndPoint IpEndPoint { get; private set; }

        /// <summary>
        /// Gets the udp client
        /// </summary>
        public UdpClient UdpClient { get; private set; }

        /// <summary>
        /// Gets the tcp client
        /// </summary>
        public TcpClient TcpClient { get; private set; }

        /// <summary>
        /// Gets the protocol (currently TCP|UDP) used for logging
        /// </summary>
        public ProtocolType Protocol { get; private set; }

        /// <summary>
        /// Gets whether to use SSL or not, if protocol is TCP
        /// </summary>
        public bool UseSsl { get; private set; }

        /// <summary>
        /// Initializes a new instance of the SyslogTarget class.
        /// If protocol is TCP, useSsl is also used.
        /// </summary>
        /// <param name="ipAddress">Syslog server ip address</param>
        /// <param name="port">Syslog server port</param>
        /// <param name="protocol">Network protocol (TCP|UDP)</param>
        /// <param name="useSsl">Use SSL</param>
        public SyslogTarget(IPAddress ipAddress, int port, ProtocolType protocol, bool useSsl)
        {
            IpAddress = ipAddress;
            Port = port;
            IpEndPoint = new IPEndPoint(IpAddress, port);
            Protocol = protocol;
            UseSsl = useSsl;

            // Only the client for the chosen protocol is created, and the other stays null. Write
            // switches on the same Protocol value, so the two switches must stay in step. Any
            // other protocol leaves both clients null.
            switch (protocol)
            {
                case ProtocolType.Udp:
                    UdpClient = new UdpClient(ipAddress.AddressFamily);
                    break;
                case ProtocolType.Tcp:
                    TcpClient = new TcpClient();
                    break;
            }
        }

        /// <summary>
        /// This method is called when a log message is written (in a syslog message format).
        /// Messages is sent to syslog-server in ASCII format.
        /// </summary>
        /// <param name="logEvent">Log event</param>
        protected override void Write(global::NLog.LogEventInfo logEvent)
        {
            // A new event holding only the level, logger name and formatted message is rendered,
            // so the layout sees none of the original event's properties.
            var evt = new global::NLog.LogEventInfo(logEvent.Level, logEvent.LoggerName, logEvent.FormattedMessage);

            // The property must hold a boxed SyslogSeverity or its underlying integer type. Any
            // other boxed type makes the unboxing cast throw.
            var severity = logEvent.Properties.ContainsKey("syslog-severity")
                ? (byte)(SyslogSeverity)logEvent.Properties["syslog-severity"]
                : (byte)SyslogSeverity.Debug;

            // With no facility property, messages go out as LocalUse3.
            var facility = logEvent.Properties.ContainsKey("syslog-facility")
                ? (SyslogFacility)logEvent.Properties["syslog-facility"]
                : SyslogFacility.LocalUse3;

            var log = GetMessage(facility, (SyslogSeverity)severity, Layout.Render(evt));

            Logging.LogDebug(() => "Sending syslog message: " + log);

            // ASCII encoding turns every non-ASCII character into '?', so the server never
            // receives the original text for those characters.
            var msgBytes = Encoding.ASCII.GetBytes(log);
            Write(msgBytes);
        }

        /// <summary>
        /// Write message using UDP|TCP
        /// </summary>
        /// <param name="datagram">Data for the message</param>
        private void Write(byte[] datagram)
        {
            switch (Protocol)
            {
                case ProtocolType.Udp:
                    UdpClient.Send(datagram, datagram.Length, IpEndPoint);
                    break;
                case ProtocolType.Tcp:
                    // Each TCP message opens its own connection, writes once and closes it.
                    // Nothing is kept open between log events.
                    Stream stream = null;
                    try
                    {
                        TcpClient.Connect(IpAddress, Port);
                        if (UseSsl)
                        {
                            var sslStream = new SslStream(
                                TcpClient.GetStream());
                            // The IP address string is passed as the target host name for the TLS
                            // handshake.
                            sslStream.AuthenticateAsClient(IpAddress.ToString());
                            stream = sslStream;
                        }
                        else
                        {
                            stream = TcpClient.GetStream();
                        }
                        stream.Write(datagram, 0, datagram.Length);
                    }
                    finally
                    {
                        stream?.Close();
                        TcpClient.Close();
                        // A closed TcpClient cannot connect again, so a new one is made ready for
                        // the next message, also after a failed one.
                        TcpClient = new TcpClient();
                    }
                    break;
                default:
                    Logging.LogError("Protocol '{0}' is not supported.", Protocol);
                    break;
            }
        }

        /// <summary>
        /// This helper function is used to parse severity, facility and the log message in a syslog specific format.
        /// </summary>
        /// <param name="facility">Facility-number</param>
        /// <param name="severity">Severity-number</param>
        /// <param name="message">Log message</param>
        /// <returns>Log message in syslog format</returns>
        private static string GetMessage(SyslogFacility facility, SyslogSeverity severity, string message)
        {
            // The PRI value is facility * 8 + severity. For example, facility 4 with severity 2
            // gives 34, and the prefix becomes "<34>".
            var i = (int)facility * 8 + (int)severity;
            var s = "<" + i.ToString(CultureInfo.InvariantCulture) + ">";
            // The trailing newline ends each message. On .NET Framework on Windows it is CR LF.
            return s + message + Environment.NewLine;
        }
    }
}
