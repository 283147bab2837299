/*
 * Pulls the host, port and user from an Oracle "data source" value. It handles three layouts: a
 * parenthesized descriptor, the "user/password@host:port/SID" form, and a plain "host:port/SID"
 * form. Each parsing function checks them in that order, testing for '(' first and then '@'.
 * DatabaseName has no keys, so it always ends up null and never appears in the URL.
 */
using System;
using System.Text.RegularExpressions;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class OracleConnectionStringKeyValueProcessor : IConnectionStringKeyValueProcessor
    {
        /// <summary>
        /// Removed from HOST= and PORT= tokens, because splitting on '(' leaves the closing parens
        /// attached, as in "HOST=dbhost)".
        /// </summary>
        private static readonly string CloseParen = ")";
        /// <summary>
        /// Used by the plain form to cut the host at the first ':' or '/'.
        /// </summary>
        private static readonly char[] StopChars = {':', '/'};
        
        /// <inheritdoc />
        public IConnectionStringKeyValue Vendor { get; } =
            new ConnectionStringKeyValue(value => "Oracle");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue RemoteHost { get; } =
            new ConnectionStringKeyValue(GetRemoteHost, "data source");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue RemotePort { get; } =
            new ConnectionStringKeyValue(GetRemotePort, "data source");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue DatabaseName { get; } =
            new ConnectionStringKeyValue();
        
        /// <inheritdoc />
        public IConnectionStringKeyValue UserName { get; } =
            new ConnectionStringKeyValue(GetUserName, "data source");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue UrlScheme { get; } =
            new ConnectionStringKeyValue(value => "ado:oracle");

        /// <summary>
        /// Gets the remote host from the connection string
        /// </summary>
        /// <param name="value">The database connection string</param>
        /// <returns>The remote host</returns>
        public static string GetRemoteHost(string value)
        {
            if (value == null)
            {
                return null;
            }
            if (value.Contains('('))
            {
                // we have format:
                // (DESCRIPTION=(ADDRESS=(PROTOCOL=tcp)HOST=[host]PORT=[port)))(CONNECT_DATA=(SID=[SID))); user ID=*;Password=*;
                var tokens = value.Split('(');
                // Takes the first token whose lowercase text contains "host=" and returns what
                // follows its first '='. With ")" stripped, "HOST=dbhost)" gives "dbhost". If no
                // token matches, the loop ends and null is returned.
                for (var i = 0; i < tokens.Length; i++)
                {
                    var token = tokens[i];
                    if (!token.ToLowerInvariant().Contains("host="))
                    {
                        continue;
                    }
                    var indexOfEquals = token.IndexOf('=') + 1;
                    return token.Substring(indexOfEquals).Replace(CloseParen, string.Empty);
                }
            }
            else if (value.Contains('@'))
            {
                // [userid]/[password]@[host]:[port]/[SID]
                // or
                // [userid]/[password]@[host]/[SID]
                var tokens = value.Split('/');
                // For the "user/pass@host:port/SID" form, the '/' token holding '@' is
                // "pass@host:port", and the text after '@' gives the host.
                var userPassword = Array.Find(tokens, t => t.Contains('@'));
                // The last '/' token is only used when nothing follows the '@'. For example, in
                // "user/pass@/dbhost:1521" the '@' token is "pass@", so the host comes from
                // "dbhost:1521".
                var hostPortSid = tokens[tokens.Length - 1];
                // Array.Find always succeeds here, because this branch runs only when the value
                // contains '@'. For "scott/tiger@dbhost:1521/ORCL", hostPort is "dbhost:1521", and
                // the cut at the colon below gives "dbhost".
                var hostPort = userPassword.Substring(userPassword.IndexOf('@') + 1);
                if (!string.IsNullOrEmpty(hostPort))
                {
                    var indexOfHostColon = hostPort.IndexOf(':');
                    return indexOfHostColon == -1 ? hostPort : hostPort.Substring(0, indexOfHostColon);
                }
                hostPort = hostPortSid.IndexOf(':') > -1
                    ? hostPortSid.Substring(0, hostPortSid.IndexOf(':'))
                    : hostPortSid;
                if (!string.IsNullOrEmpty(hostPort))
                {
                    return hostPort;
                }
            }
            else
            {
                // "dbhost:1521/ORCL" gives "dbhost", and "dbhost" with no stop character is
                // returned whole.
                var indexOfColon = value.IndexOfAny(StopChars);
                if (indexOfColon != -1)
                {
                    return value.Substring(0, indexOfColon);
                }

                return value;
            }

            // Reached when a descriptor has no host= token, or when both the '@' text and the last
            // token are empty.
            return null;
        }

        /// <summary>
        /// Gets the remote port from the connection string
        /// </summary>
        /// <param name="value">The database connection string</param>
        /// <returns>The remote port</returns>
        public static string GetRemotePort(string value)
        {
            if (value == null)
            {
                return null;
            }
            if (value.Contains('('))
            {
                // we have format:
                // (DESCRIPTION=(ADDRESS=(PROTOCOL=tcp)(HOST=[host])(PORT=[port))))(CONNECT_DATA=(SID=xe))); user ID=*;Password=*;
                var tokens = value.Split('(');
                // Works like the host loop, using "port=": "PORT=1521))" gives "1521".
                for (int i = 0; i < tokens.Length; i++)
                {
                    var token = tokens[i];
                    if (!token.ToLowerInvariant().Contains("port="))
                    {
                        continue;
                    }

                    var indexOfEquals = token.IndexOf('=') + 1;
                    return token.Substring(indexOfEquals).Replace(CloseParen, string.Empty);
                }
            }
            else
            {
                // Takes the first ':' followed by one to six digits and drops the colon.
                // "scott/tiger@dbhost:1521/ORCL" gives "1521". With no match, null is returned.
                Regex port = new Regex(":[\\d]{1,6}");
                Match portMatch = port.Match(value);
                if (portMatch.Success)
                {
                    string portString = portMatch.Value;
                    return portString.Substring(1, portString.Length - 1);
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the database user name from the connection string
        /// </summary>
        /// <param name="value">The database connection string</param>
        /// <returns>The user name</returns>
        public static string GetUserName(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Without '@' there is no user name; with '@', the user
            // is the text before the first '/'.
            int indexOfUserNameStopChar = value.IndexOf('@');
            if (indexOfUserNameStopChar < 0)
            {
                return null;
            }
            // "scott/tiger@dbhost:1521/ORCL" gives "scott".
            int indexOfSlash = value.IndexOf('/');
            if (indexOfSlash >= 0)
            {
                return value.Substring(0, indexOfSlash);
            }
            // A value with '@' but no '/', such as "scott@dbhost", yields no user name.
            return null; // failed
        }
    }
}
