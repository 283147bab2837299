/*
 * Caches the machine's IPv4 address and the executing assembly's version in static fields, which
 * the field initializers fill on first use of the class, and maps each user input type to a
 * readable label. Once a cached value is non-empty, its getter returns it, so later calls skip the
 * DNS lookup and the assembly reflection.
 */
namespace LanlaTra.Sensors.Loggers.Protect
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Web;
	using System.Xml;
	using Common.Logs.Logging;
	using DalteNo.TeamServerMessages.ApplicationActivity;

	/// <summary>
	/// Contains methods and properties to log
	/// </summary>
	public class LogsHelper
	{
		/// <summary>
		/// Initialized by calling its own getter, so at that point the field is still null and the
		/// lookup runs.
		/// </summary>
		private static string _hostAddress = GetHostAddress();

		private static string _agentVersion = GetAgentVersion();

		/// <summary>
		/// Gets the host IP
		/// </summary>
		/// <returns></returns>
		public static string GetHostAddress()
		{

			if (!string.IsNullOrEmpty(_hostAddress))
			{
				return _hostAddress;
			}

			IPAddress[] ipAddresses;
			try
			{
				// Only a SocketException is caught here; any other exception from the lookup
				// propagates to the caller.
				ipAddresses = Dns.GetHostEntry(Dns.GetHostName())
								 .AddressList;
			}
			catch (SocketException)
			{
				return null;
			}
			for (var index = 0; index < ipAddresses.Length; index++)
			{
				var ipAddress = ipAddresses[index];

				// Each IPv4 match overwrites the field, so the last IPv4 entry in the list wins
				// and IPv6 entries are skipped.
				if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
				{
					_hostAddress = ipAddress.ToString();
				}
			}

			// With no IPv4 entry the field stays empty and null is returned, so the next call
			// repeats the DNS lookup.
			if (string.IsNullOrEmpty(_hostAddress))
			{
				return null;
			}

			return _hostAddress;
		}

		/// <summary>
		/// Gets the agent version
		/// </summary>
		/// <returns></returns>
		public static string GetAgentVersion()
		{
			if (!string.IsNullOrEmpty(_agentVersion))
			{
				return _agentVersion;
			}
			var version = Assembly.GetExecutingAssembly()
								  .GetName()
								  .Version;

			switch (version)
			{
				// A missing version is logged and replaced by a fixed default, which is then
				// cached like a real version.
				case var v when v == null:
					GlobalLogger.Error("Could not retrieve agent build version for security.log");
					_agentVersion = "1.0.0.0";
					break;
				default:
					_agentVersion = version.ToString();
					break;
			}

			return _agentVersion;
		}

		/// <summary>
		/// Prints input type
		/// </summary>
		/// <param name="inputType"></param>
		/// <returns></returns>
		public static string GetFriendlyNameForInputType(UserInputType inputType)
		{
			switch (inputType)
			{
				case UserInputType.BODY:
					return "Body";
				case UserInputType.COOKIE_NAME:
					return "Cookie name";
				case UserInputType.COOKIE_VALUE:
					return "Cookie value";
				case UserInputType.HEADER:
					return "Header";
				case UserInputType.PARAMETER_NAME:
					return "Parameter name";
				case UserInputType.PARAMETER_VALUE:
					return "Parameter value";
				case UserInputType.MULTIPART_FIELD_NAME:
				case UserInputType.MULTIPART_NAME:
					return "Multipart name";
				case UserInputType.QUERYSTRING:
					return "Querystring";
				case UserInputType.URI:
					return "Uri";
				case UserInputType.JSON_VALUE:
					return "Json input";
				case UserInputType.MULTIPART_CONTENT_TYPE:
					return "Multipart content type";
				case UserInputType.MULTIPART_VALUE:
					return "Multipart value";
				case UserInputType.XML_VALUE:
					return "Xml input";
				case UserInputType.DWR_VALUE:
					return "DWR input";
				case UserInputType.METHOD:
					return "Method";
				case UserInputType.REQUEST:
					return "Request";
				// These two types share the generic label with any value not listed above.
				case UserInputType.SOCKET:
				case UserInputType.JSON_ARRAYED_VALUE:
				default:
					return "Untrusted input";
			}

		}
	}
}
