using System;
using System.Net.Sockets;
using DalteNo.Logs;
using System.Reflection;
using System.Net;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// Provides helper methods that are used for the security logs
    /// </summary>
    public class LogsHelper
    {
        /// <summary>
        /// Resolved once when the type initializes; later calls return the cached value, so a host
        /// whose address changes keeps the first one found.
        /// </summary>
        private static string _host = GetHostAddress();

        /// <summary>
        /// Gets the host machine's address or null if there is no address available
        /// </summary>
        /// <returns>the ip address as a string</returns>
        public static string GetHostAddress()
        {
            // A null or empty cache triggers a fresh DNS lookup, so a host with no IPv4 address
            // repeats the lookup on every call.
            if (string.IsNullOrEmpty(_host))
            {
                //get host
                IPAddress[] addresses;
                try
                {
                    addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                }
                catch (SocketException)
                {
                    return null;
                }

                //find ip address
                for (int e = 0; e < addresses.Length; e++)
                {
                    // The loop does not break, so when several IPv4 addresses exist the last one
                    // in the DNS list is kept.
                    IPAddress address = addresses[e];
                    // Only IPv4 addresses are accepted; IPv6 entries are skipped, and a host with
                    // only IPv6 addresses gets null.
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        _host = address.ToString();
                    }
                }

                //if we still haven't found, return null
                if (string.IsNullOrEmpty(_host))
                {
                    // Callers substitute "-" for null when building the CEF line.
                    return null;
                }
            }

            return _host;
        }

        /// <summary>
        /// The agent's version
        /// </summary>
        private static string _version = GetAgentVersion();

        /// <summary>
        /// Gets the version of the agent
        /// </summary>
        /// <returns>The agent version</returns>
        public static string GetAgentVersion()
        {
            // Unlike the host address, this always ends with a non-empty value, so the assembly is
            // read at most once.
            if (string.IsNullOrEmpty(_version))
            {
                // We expect 1.2.3.4 as the version format
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version == null)
                {
                    // The fallback value is cached, so this error is written only once per
                    // process.
                    Logging.LogError("Could not retrieve agent build version for security.log");

                    // set to a default so we don't try to grab the build version in future
                    // calls of this method
                    _version = "1.0.0.0";
                }
                else
                {
                    // Version.ToString gives the full four-part form, for example 1.2.3.4.
                    _version = version.ToString();
                }
            }
            return _version;
        }

        /// <summary>
        /// Short label used at the start of the TRACE no-match message; the WARN messages use
        /// GetInputType instead.
        /// </summary>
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

                // Both multipart name kinds share one label, so the log line does not tell them
                // apart.
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.MULTIPART_NAME:
                    return "Multipart name";

                case UserInputType.PARAMETER_NAME:
                    return "Parameter name";

                case UserInputType.PARAMETER_VALUE:
                    return "Parameter value";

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

                // SOCKET, JSON_ARRAYED_VALUE, UNKNOWN and any unlisted value all fall back to the
                // generic label.
                case UserInputType.SOCKET:
                case UserInputType.JSON_ARRAYED_VALUE:
                case UserInputType.UNKNOWN:
                default:
                    return "Untrusted input";
            }
        }
    }
}
