/*
 * Sends NLog events to a syslog server over UDP, or over TCP with optional TLS. Write reads
 * severity and facility from the event's properties, defaulting to Info and Local3, then renders
 * the layout, prefixes the syslog priority and hands ASCII bytes to SendMessage. The constructor
 * creates only the client that matches the protocol, and Dispose releases whichever one exists.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect.Syslog;
using NLog;
using NLog.Targets;
using LanlaTra.Sensors.Loggers.Protect;

namespace LanlaTra.Product.Protect.Loggers
{
    [Target("SyslogTarget")]
    public class SyslogTarget : TargetWithLayout
    {
        private bool _disposed;

        public IPAddress IpAddress { get; }
        public int Port { get; }

        public IPEndPoint IpEndPoint { get; }

        /// <summary>
        /// Created only for Udp, and set to null after Dispose.
        /// </summary>
        public UdpClient UdpClient { get; private set; }

        public TcpClient TcpClient { get; private set; }

        /// <summary>
        /// Gets the protocol type. Only Tcp and Udp are supported.
        /// </summary>
        public ProtocolType Protocol { get; }

        public bool UseSsl { get; }

		public SyslogTarget(IPAddress ipAddress, int port, ProtocolType protocol, bool useSsl)
		{
			IpAddress = ipAddress;
			Port = port;
			IpEndPoint = new IPEndPoint(IpAddress, port);
			Protocol = protocol;
			UseSsl = useSsl;

			if (protocol == ProtocolType.Udp)
			{
				UdpClient = new UdpClient(ipAddress.AddressFamily);
				return;
			}

			if (protocol == ProtocolType.Tcp)
			{
				// Any protocol other than Udp or Tcp creates no client, and SendMessage then logs
				// an error instead of sending.
				TcpClient = new TcpClient();
			}
		}

        protected override void Write(LogEventInfo logEvent)
        {
            // The copy drops the original event's properties, so the layout sees only the level,
            // logger name and formatted message.
            var syslogEvent = new LogEventInfo(logEvent.Level, logEvent.LoggerName, logEvent.FormattedMessage);

            // Property values are cast directly, so they must already be SyslogSeverity and
            // SyslogFacility values.
            var severity = logEvent.Properties.ContainsKey("syslog-severity")
                ? (SyslogSeverity)logEvent.Properties["syslog-severity"]
                : SyslogSeverity.Info;
            var facility =
                logEvent.Properties.ContainsKey(
                    "syslog-facility")
                    ? (SyslogFacility)logEvent.Properties[
                        "syslog-facility"]
                    : SyslogFacility.Local3;
            var msg = BuildSyslogMessage(facility, severity, Layout.Render(syslogEvent));

            Logging.GlobalLogger.Debug(() => $"Sending syslog message: {msg}");
            // ASCII encoding replaces any non-ASCII character with '?'.
            var bufferedMsg = Encoding.ASCII.GetBytes(msg);
            SendMessage(bufferedMsg);
        }

        private void SendMessage(byte[] msg)
        {
            switch (Protocol)
            {
                case ProtocolType.Udp:

                    UdpClient.Send(msg, msg.Length, IpEndPoint);
                    break;
                case ProtocolType.Tcp:

                    // Each TCP message opens a new connection, writes, and closes it. A closed
                    // TcpClient cannot connect again, so the finally block replaces it with a
                    // fresh one, even when the connect or the TLS handshake fails.
                    Stream stream = null;
                    try
                    {
                        TcpClient.Connect(IpAddress, Port);
                        stream = UseSsl ? (Stream) new SslStream(TcpClient.GetStream()) : TcpClient.GetStream();
                        if (stream is SslStream sslStream)
                        {
                            // The server certificate is checked against the IP address text used
                            // as the host name.
                            sslStream.AuthenticateAsClient(IpAddress.ToString());
                        }
                        stream.Write(msg, 0, msg.Length);
                    }
                    finally
                    {
                        stream?.Close();
                        TcpClient.Close();
                        TcpClient = new TcpClient();
                    }
                    break;
                default:

                    Logging.GlobalLogger.Error("Protocol '{0}' is not supported.", Protocol);
                    break;
            }
        }

	    private static string BuildSyslogMessage(SyslogFacility facility, SyslogSeverity priority,  string body)
	    {
		    var facilityCode = (int) facility;
		    var priorityCode = (int) priority;
		    // Facility 1 with severity 3 gives 1*8+3 = 11, written as <11> ahead of the body.
		    var intPriority = facilityCode * 8 + priorityCode;
		    string strPriority = '<' + intPriority.ToString(CultureInfo.InvariantCulture) + '>';
		    return $"{strPriority}{body}{Environment.NewLine}";
	    }
		#region IDisposable Support

        /// <summary>
        /// The _disposed flag makes later calls do nothing. Clients are released only when
        /// disposing is true, and are set to null afterwards.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( !_disposed )
            {
                if( disposing )
                {
                    if( UdpClient != null)
                    { 
                        UdpClient.Dispose();
                        UdpClient = null;
                    }
                    if (TcpClient != null)
                    {
                        TcpClient.Dispose();
                        TcpClient = null;
                    }
                }

                _disposed = true;
            }
        }

        #endregion
    }
}
