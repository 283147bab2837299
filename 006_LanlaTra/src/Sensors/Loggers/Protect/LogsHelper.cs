/*
 * Gives each security log message shared details: the IPv4 address of the local machine, the agent
 * build version, and a readable label for each user input type. Static field initializers call the
 * two getters when the type first loads, so both values are usually computed once and then served
 * from the cache. The input type labels are a fixed mapping that keeps no state.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;


namespace LanlaTra.Sensors.Loggers.Protect
{
    public class LogsHelper
    {
        /// <summary>
        /// Contains the HostAddress used for all messages.
        /// Retrieves the IPv4 address of the local machine on first call.
        /// </summary>
        private static string _hostAddress = GetHostAddress();

        public static string GetHostAddress()
        {
            // An empty cache means no lookup has succeeded yet. A failed lookup returns null
            // without storing anything, so each later call tries DNS again.
            if (String.IsNullOrEmpty(_hostAddress))
            {
                IPHostEntry host;
                try
                {
                    host = Dns.GetHostEntry(Dns.GetHostName());
                }
                catch (SocketException)
                {
                    return null;
                }
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        _hostAddress = ip.ToString();
                    }
                }
                if (String.IsNullOrEmpty(_hostAddress))
                {
                    return null;
                }
            }
            return _hostAddress;
        }

        /// <summary>
        /// Contains the agent version used for all meassages
        /// Retrieves the version of the build on first call
        /// </summary>
        private static string _agentVersion = GetAgentVersion();
        public static string GetAgentVersion()
        {
            // Once filled, including with the fallback version, the cached value is returned
            // directly, so the error is logged only on the first call.
            if (String.IsNullOrEmpty(_agentVersion))
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version == null)
                {
                    Logging.LogError("Could not retrieve agent build version for security.log");
                    _agentVersion = "1.0.0.0";
                }
                else
                {
                    _agentVersion = version.ToString();
                }
            }
            return _agentVersion;
        }

        public static string GetFriendlyNameForInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.BODY: return "Body";
                case UserInputType.COOKIE_NAME: return "Cookie name";
                case UserInputType.COOKIE_VALUE: return "Cookie value";
                case UserInputType.HEADER: return "Header";
                case UserInputType.HTTP_PARAMETER_NAME: return "Parameter name";
                case UserInputType.HTTP_PARAMETER_VALUE: return "Parameter value";
                // Both multipart name types map to the same label.
                case UserInputType.MULTIPART_NAME:
                case UserInputType.MULTIPART_JSON_NAME: return "Multipart name";
                case UserInputType.QUERYSTRING: return "Querystring";
                case UserInputType.URI: return "Uri";
                case UserInputType.JSON_VALUE: return "Json input";
                case UserInputType.MULTIPART_CONTENT_TYPE: return "Multipart content type";
                case UserInputType.MULTIPART_VALUE: return "Multipart value";
                case UserInputType.XML_VALUE: return "Xml input";
                case UserInputType.DWR_VALUE: return "DWR input";
                case UserInputType.HTTP_METHOD: return "Method";
                case UserInputType.HTTP_REQUEST: return "Request";
                // Any input type not listed above gets this generic label.
                default: return "Untrusted input";
            }
        }
    }
}
