/*
 * NLog target that puts a syslog priority prefix on each rendered event and sends it as ASCII. UDP
 * sends one datagram per event. TCP opens, optionally wraps in TLS, writes and closes a fresh
 * connection per event. Only the client for the protocol chosen at construction is created, and
 * SendMessage dispatches on that same protocol.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using DalteNo.Logs.Logging;
using DalteNo.TeamServerMessages.Protect.Syslog;
using NLog;
using NLog.Targets;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// NLog configuration refers to this target by the name "SyslogTarget".
    /// </summary>
    [Target("SyslogTarget")]
    public class SyslogTarget : TargetWithLayout
    {
        public IPAddress IpAddress { get; private set; }
        public int Port { get; private set; }
        public IPEndPoint IpEndPoint { get; private set; }
        public UdpClient UdpClient { get; private set; }
        public TcpClient TcpClient { get; private set; }
        public ProtocolType Protocol { get; private set; }
        public bool UseSsl { get; private set; }

        /// <summary>
        /// For a protocol other than Udp or Tcp, neither client is created, and every later write
        /// only logs an error.
        /// </summary>
        public SyslogTarget(IPAddress ipAddress, int port, ProtocolType protocol, bool useSsl)
        {
            IpAddress = ipAddress;
            Port = port;
            IpEndPoint = new IPEndPoint(IpAddress, port);
            Protocol = protocol;
            if (protocol == ProtocolType.Udp)
            {
                // The client takes the endpoint's address family, so IPv6 addresses work too.
                UdpClient = new UdpClient(ipAddress.AddressFamily);
            }
            else if (protocol == ProtocolType.Tcp)
            {
                TcpClient = new TcpClient();
            }

            UseSsl = useSsl;
        }

        protected override void Write(LogEventInfo logEvent) 
        {
            // The copy carries only level, logger name and formatted message, so the layout
            // renders without the original event's properties.
            NLog.LogEventInfo clonedLogEventInfo = new LogEventInfo(logEvent.Level, logEvent.LoggerName, logEvent.FormattedMessage);
            // A stored value must be boxed as the enum type itself, or the unboxing cast throws.
            // If a key is missing, the defaults are Debug and Local3.
            SyslogSeverity syslogSeverity = 
                logEvent.Properties.ContainsKey("syslog-severity") ? 
                    (SyslogSeverity)logEvent.Properties["syslog-severity"] : 
                    SyslogSeverity.Debug;
            SyslogFacility facility = 
                logEvent.Properties.ContainsKey("syslog-facility") ? 
                    (SyslogFacility)logEvent.Properties["syslog-facility"] : 
                    SyslogFacility.Local3;
            byte[] msgBytes = null;

            string msg = BuildSyslogMessage(facility, syslogSeverity, Layout.Render(clonedLogEventInfo));
            GlobalLogger.Debug(() => $"Sending syslog message: {msg}");
            // Encoding.ASCII replaces each non-ASCII character with '?'.
            msgBytes = Encoding.ASCII.GetBytes(msg);
            SendMessage(msgBytes);
        }

        private void SendMessage(byte[] msg)
        {
            switch (Protocol)
            {
                case System.Net.Sockets.ProtocolType.Udp:
                    UdpClient.Send(msg, msg.Length, IpEndPoint);
                    break;
                case System.Net.Sockets.ProtocolType.Tcp:
                    Stream stream = null;
                    try
                    {
                        // Connecting, building the stream, authenticating and writing happen in
                        // this order for every message.
                        TcpClient.Connect(IpAddress, Port);
                        stream = UseSsl ? (Stream)new SslStream(TcpClient.GetStream()) : TcpClient.GetStream();
                        (stream as SslStream)?.AuthenticateAsClient(IpAddress.ToString());
                        stream.Write(msg, 0, msg.Length);
                    }
                    finally
                    {
                        // Cleanup runs even when connecting or writing throws. The exception still
                        // propagates after cleanup.
                        stream?.Close();
                        TcpClient.Close();
                        // A closed TcpClient cannot connect again, so a new one is prepared for the
                        // next write, also after a failed one.
                        TcpClient = new TcpClient();
                    }
                    break;
                default:
                    GlobalLogger.Error("Protocol '{0}' is not supported.", Protocol);
                    break;
            }
        }

        private static string BuildSyslogMessage(SyslogFacility facility, SyslogSeverity priority, string body) {
            // A facility value of 19 and a severity value of 7 give 19*8+7 = 159, written as
            // "<159>". The body follows directly and ends with Environment.NewLine.
            int pri = ((int)facility * 8) + ((int)priority);
            string startOfSyslogMessage = "<" + pri.ToString(CultureInfo.InvariantCulture) + ">";
            return startOfSyslogMessage + body + Environment.NewLine;
        }
    }
}
