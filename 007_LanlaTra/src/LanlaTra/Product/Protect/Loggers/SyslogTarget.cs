#nullable disable

using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect.Syslog;
using NLog;
using NLog.Layouts;
using NLog.Targets;

namespace LanlaTra.Product.Protect.Loggers
{
	/// <summary>
	/// NLog target that writes log messages to a syslog server.
	/// </summary>
	[Target("SyslogTarget")]
	public class SyslogTarget : TargetWithLayout
	{
		private bool _disposed;

		/// <summary>
		/// The IP address of the syslog server.
		/// </summary>
		public IPAddress IpAddress { get; }

		/// <summary>
		/// The port of the syslog server.
		/// </summary>
		public int Port { get; }

		public IPEndPoint IpEndPoint { get; }

		public UdpClient UdpClient { get; private set; }

		public TcpClient TcpClient { get; private set; }

		public ProtocolType Protocol { get; }


		public bool UseSsl { get; }

		public SyslogTarget(IPAddress ipAddress, int port, ProtocolType protocol, bool useSsl)
		{
			IpAddress = ipAddress;
			Port = port;
			IpEndPoint = new IPEndPoint(IpAddress, port);
			Protocol = protocol;
			if (protocol == ProtocolType.Udp)
			{
                UdpClient = new UdpClient(ipAddress.AddressFamily);

            }
			if (protocol == ProtocolType.Tcp){
                TcpClient = new TcpClient();
			}
            UseSsl = useSsl;


		}

		/// <summary>
		/// Sends a log message to the syslog target.
		/// The severity of the message can be set per message by defining a
		/// property called 'syslog-severity' on the log message whose value is a
		/// SyslogSeverity enum value. This overrides the target's log level.
		/// The default SyslogSeverity is Informational, which is appropriate for most messages.
		/// </summary>
		protected override void Write(LogEventInfo logEvent)
		{
			byte[] logBytes;
			string syslogMessageString;
			// Remove the formatter from the target's layout so we can use its LoggerName and FormattedMessage.
			LogEventInfo formattedLogEvent = new LogEventInfo(logEvent.Level, logEvent.LoggerName, logEvent.FormattedMessage);
			SyslogSeverity messageSeverity =
				logEvent.Properties.ContainsKey("syslog-severity")
				? (SyslogSeverity) logEvent.Properties["syslog-severity"]
				: SyslogSeverity.Informational;
			SyslogFacility messageFacility =
				logEvent.Properties.ContainsKey("syslog-facility")
				? (SyslogFacility) logEvent.Properties["syslog-facility"]
				: SyslogFacility.Local3;
			syslogMessageString = BuildSyslogMessage(messageFacility, messageSeverity, Layout.Render(formattedLogEvent));
			Logging.GlobalLogger.Debug(() => $"Sending syslog message: {syslogMessageString}");

			logBytes = Encoding.ASCII.GetBytes(syslogMessageString);
			SendMessage(logBytes);
		}

		private void SendMessage(byte[] msg)
		{
			Stream clientStream = null;
			switch (Protocol)
			{
				case ProtocolType.Udp:
					UdpClient.Send(msg, msg.Length, IpEndPoint);
					break;
				case ProtocolType.Tcp:
					try
					{
						TcpClient.Connect(IpAddress, Port);
						if (UseSsl)
						{
							var sslStream = new SslStream(TcpClient.GetStream());
							sslStream.AuthenticateAsClient(IpAddress.ToString());
							clientStream = sslStream;
						}
						else
						{
							clientStream = TcpClient.GetStream();
						}
						clientStream.Write(msg, 0, msg.Length);
					}
					finally
					{
						clientStream?.Close();
						TcpClient.Close();
						TcpClient = new TcpClient();
					}
					break;
				default:
					Logging.GlobalLogger.Error("Protocol '{0}' is not supported.", Protocol);
					break;
			}
		}

		private static string BuildSyslogMessage(SyslogFacility facility,
			                                     SyslogSeverity priority, string body) {
			var numFacility = (uint)facility;
			var numSeverity = (uint)priority;
			var menlo = numFacility * 8 + numSeverity;
			var priorityString = "<" + menlo.ToString(System.Globalization.CultureInfo.InvariantCulture) + ">";
			return priorityString + body + Environment.NewLine;
		}

		protected override void Dispose(bool disposing)
		{
			if (_disposed) return;

			if (disposing)
			{
				if (UdpClient != null)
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
}
