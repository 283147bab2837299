using System;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using DalteNo.Logs;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Parses Oracle connection strings.  The Host field is parsed to retrieve
    /// other values like Port and Protocol based on documented patterns.
    /// </summary>
    public class OracleParser : BaseParser
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("OracleParser");

        /// <summary>
        /// StopChars end the host name in the legacy branch: "svr:1521/db" yields "svr".
        /// </summary>
        private static readonly string CloseParen = ")";

        // NOTE: Need to include : and / because Oracle providers sometimes don't space out the login credentials
        // at the beginning of a connection string. The username and password, even if empty, will be located upfront
        // and are in the form: username/password@host:port. By including : and / with the other stop characters
        // we can safely take the host out, given the _username/_password is removed from the connection string beforehand.
        private static readonly char[] StopChars = {':', '/'};

        /// <summary>
        /// Parses the connection and forwards to private hidden method to catch exceptions.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        public override ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            try
            {
                return ParseConnectionString(connectionString, mapping);
            }
            catch (Exception e)
            {
                Logger.Warn($"Error parsing connection string: {e}");
            }

            return new ParseResult();
        }

        /// <summary>
        /// Parses the connection and stores results in a parse result
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        private ParseResult ParseConnectionString(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            var csStringBuilder = new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };

            var host = GetValue(csStringBuilder, mapping.HostKeys);

            if (string.IsNullOrEmpty(host))
            {
                Logger.Warn("Failed to find required host field from connection string. Database component will not be reported.");
                return new ParseResult();
            }

            string parsedHost = null;
            string port = null;
            string protocol = null;

            // The descriptor form is split on '(' and each part is read by its key. Example:
            // "(host=h)(port=1521)" gives host "h" and port "1521".
            if (host.Contains("("))
            {
                // Parse port and protocol
                // Example: //host=localhost)(port=1521)(protocol=tcps)
                var hostParts = host.Split(new[] { "(" }, StringSplitOptions.None);
                for (var i = 0; i < hostParts.Length; i++)
                {
                    // The key is matched on a lowercased copy, but the value is cut from the
                    // original part so its case is kept.
                    var part = hostParts[i].ToLowerInvariant();
                    if (part.Contains("host="))
                    {
                        var length = hostParts[i].IndexOf('=') + 1;
                        parsedHost = hostParts[i].Substring(length).Replace(CloseParen, string.Empty);
                    }
                    else if (part.Contains("port="))
                    {
                        var length = hostParts[i].IndexOf('=') + 1;
                        port = hostParts[i].Substring(length).Replace(CloseParen, string.Empty);
                    }
                    else if (part.Contains("protocol="))
                    {
                        var length = hostParts[i].IndexOf('=') + 1;
                        protocol = hostParts[i].Substring(length).Replace(CloseParen, string.Empty);                       
                    }
                }
            }
            else
            {
                // Parse host
                // Example 1: user/pass@serverName:1521/db
                // Example 2: hr/oracle@//myhost.example.com:1521/service_name

                // remove nonsensical values from connection string (if present), example credentials stored with url
                
                if (host.Contains("@"))
                {
                    // This branch assumes at least one '/', because values[1] throws on a string
                    // without one; the outer catch in Parse absorbs that exception.
                    var values = host.Split('/');
                    var middlePart = values[1];
                    var lastParameter = values.Length - 1;
                    var lastPart = values.Skip(2).FirstOrDefault(v => v.Length > 0) ?? string.Empty;

                    // now values are like this: host:1521/db
                    var hostAndRest = middlePart.Substring(middlePart.IndexOf('@') + 1);
                    if (!string.IsNullOrEmpty(hostAndRest))
                    {
                        var indexOfPort = hostAndRest.IndexOf(':');
                        parsedHost = indexOfPort == -1 ? hostAndRest : hostAndRest.Substring(0, indexOfPort);
                    }

                    // When nothing follows '@', the first non-empty '/'-separated segment after it, cut at ':',
                    // gives the host. Example: "u/p@//h:1521/db" gives "h"; "u/p@h:1521/db" keeps "h".
                    hostAndRest = lastPart.IndexOf(':') > -1 ? lastPart.Substring(0, lastPart.IndexOf(':')) : lastPart;
                    if (string.IsNullOrEmpty(parsedHost) && !string.IsNullOrEmpty(hostAndRest))
                    {
                        parsedHost = hostAndRest;
                    }
                }
                else
                {
                    // Legacy parsing
                    var indexOfHostStop = host.IndexOfAny(StopChars);
                    parsedHost = indexOfHostStop == -1 ? host : host.Substring(0, indexOfHostStop);
                }  
            }

            if (string.IsNullOrEmpty(port))
            {
                // Parse port from legacy connection string that did not have (port= part.
                // Example: uid=scott;pwd=tiger;host=svr:1521/MyOraInst;provider=Oracle
                var regex = new Regex(":[\\d]{1,6}");
                var match = regex.Match(host);

                if (match.Success)
                {
                    port = match.Value.Substring(1, match.Value.Length - 1);
                }
            }

            // Every branch can leave the host empty, so the result is rejected here rather than
            // reporting a blank host.
            if (parsedHost == null || (string.IsNullOrEmpty(parsedHost)))
            {
                Logger.Warn("Failed to parse host value from host field of connection string. Database component will not be reported.");

                return new ParseResult();
            }

            // Return result
            return new ParseResult
            {
                Success = true,
                Database = GetValue(csStringBuilder, mapping.DatabaseKeys),
                Host = parsedHost,
                Port = port,
                Protocol = protocol
            };
        }
    }
}
