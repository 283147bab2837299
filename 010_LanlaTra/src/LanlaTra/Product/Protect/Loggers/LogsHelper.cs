/*
 * Supplies the local machine's first IPv4 address and the executing assembly's version as strings
 * for security log entries, and maps request input kinds to readable labels. Both values are
 * computed once by the static field initializers and cached in those fields. The getters return
 * the cached value when it is non-empty and recompute it otherwise. The host address is set before
 * the agent version because field initializers run in declaration order.
 */
using DalteNo.Logs;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Loggers
{
    public class LogsHelper
    {
        /// <summary>
        /// While this initializer runs, the field is still null, so GetHostAddress performs the
        /// lookup; it stores the result in the field itself, and the same value is then assigned
        /// again here.
        /// </summary>
        private static string _hostAddress = GetHostAddress();
        private static string _agentVersion = GetAgentVersion();

        public static string GetHostAddress()
        {
            if (!string.IsNullOrEmpty(_hostAddress))
            {
                return _hostAddress;
            }

            // Resolving the host name can throw; that is treated as no IPv4 address, so static
            // initialisation does not fail.
            IPAddress[] hostAddress;
            try
            {
                hostAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            }
            catch (SocketException)
            {
                return null;
            }

            // Takes the first IPv4 entry in list order and skips IPv6 entries; for example, a list
            // holding an IPv6 address followed by two IPv4 addresses yields the first of the two
            // IPv4 ones.
            for (int i = 0; i < hostAddress.Length; i++)
            {
                IPAddress address = hostAddress[i];
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    _hostAddress = address.ToString();
                    break;
                }
            }

            // When there is no IPv4 entry, nothing is cached, so the next call resolves the host
            // name again.
            if (string.IsNullOrEmpty(_hostAddress))
            {
                return null;
            }

            return _hostAddress;
        }

        public static string GetAgentVersion()
        {
            if (!string.IsNullOrEmpty(_agentVersion))
            {
                return _agentVersion;
            }
            
            Version buildVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Falls back to a fixed version string and caches it, so this error is logged only
            // once.
            if (buildVersion == null)
            {
                Logging.GlobalLogger.Error("Could not retrieve agent build version for security.log");
                _agentVersion = "1.0.0.0";
                return _agentVersion;
            }

            _agentVersion = buildVersion.ToString();

            return _agentVersion;
        }

        /// <summary>
        /// Two listed enum values, and any value not listed, share the generic "Untrusted input"
        /// label.
        /// </summary>
        public static string GetFriendlyNameForInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.BODY : return "Body";
                case UserInputType.COOKIE_NAME : return "Cookie name";
                case UserInputType.COOKIE_VALUE : return "Cookie value";
                case UserInputType.HEADER : return "Header";
                case UserInputType.PARAMETER_NAME : return "Parameter name";
                case UserInputType.PARAMETER_VALUE : return "Parameter value";
                case UserInputType.MULTIPART_NAME : return "Multipart name";
                case UserInputType.MULTIPART_FIELD_NAME : return "Multipart name";
                case UserInputType.QUERYSTRING : return "Querystring";
                case UserInputType.URI : return "Uri";
                case UserInputType.JSON_ARRAYED_VALUE : return "Untrusted input";
                case UserInputType.JSON_VALUE : return "Json input";
                case UserInputType.MULTIPART_CONTENT_TYPE : return "Multipart content type";
                case UserInputType.MULTIPART_VALUE : return "Multipart value";
                case UserInputType.XML_VALUE : return "Xml input";
                case UserInputType.DWR_VALUE : return "DWR input";
                case UserInputType.SOCKET : return "Untrusted input";
                case UserInputType.METHOD : return "Method";
                case UserInputType.REQUEST : return "Request";
            }

            return "Untrusted input";
        }
    }
}
