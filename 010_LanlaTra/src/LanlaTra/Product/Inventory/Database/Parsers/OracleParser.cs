/*
 * Extracts host, port, protocol and database from Oracle connection strings. The host key holds a
 * data source in one of three forms: a parenthesized descriptor, an "@" form such as
 * "user/pass@host:1521/service", or a bare host optionally followed by ":port" or "/service". Each
 * form has its own branch in ParseConnectionString, and a port the branch did not find is then
 * taken from the first ':' followed by digits in the data source. Parse turns any exception into a
 * logged warning and an unsuccessful result, and a successful result also requires a non-empty
 * host.
 */
using DalteNo.Logs;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using System;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public class OracleParser : BaseParser
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("OracleParser");
        private static readonly string CloseParen = ")";
        /// <summary>
        /// Characters that end a bare host name, as in "db1:1521" or "db1/orcl".
        /// </summary>
        private static readonly char[] StopChars = new[] { ':', '/' };

        public override ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            try
            {
                return ParseConnectionString(connectionString, mapping);
            }
            catch (Exception exception)
            {
                Logger.Warn($"Error parsing connection string: {exception}");
            }

            return new ParseResult();
        }
        
        private ParseResult ParseConnectionString(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            // All three stay null unless a branch sets them; only a missing host fails the parse.
            string host = null, port = null, protocol = null;
            var builder = new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };

            var dataSource = GetValue(builder, mapping.HostKeys);
            if (string.IsNullOrEmpty(dataSource))
            {
                Logger.Warn("Failed to find required host field from connection string. Database component will not be reported.");
                return new ParseResult();
            }

            // Descriptor form. For "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521)))"
            // the split yields segments such as "HOST=db1)" and "PORT=1521)))". Each value is the
            // text after the first '=' with every ')' removed, giving "db1" and "1521". Matching
            // ignores case, later segments overwrite earlier ones, and the protocol keeps its
            // case, here "TCP".
            if (dataSource.Contains("("))
            {
                // Full connection string
                var addressList = dataSource.Split('(');
                for (var i = 0; i < addressList.Length; i++)
                {
                    var address = addressList[i];
                    var lcAddress = address.ToLowerInvariant();

                    if (lcAddress.Contains("host="))
                    {
                        var startIndex = address.IndexOf('=') + 1;
                        host = address.Substring(startIndex).Replace(CloseParen, string.Empty);
                    }
                    else if (lcAddress.Contains("port="))
                    {
                        var startIndex = address.IndexOf('=') + 1;
                        port = address.Substring(startIndex).Replace(CloseParen, string.Empty);
                    }
                    else if (lcAddress.Contains("protocol="))
                    {
                        var startIndex = address.IndexOf('=')+1;
                        protocol = address.Substring(startIndex).Replace(CloseParen, string.Empty);
                    }
                }
            }
            else
            {
                // JavaConfig
                if (dataSource.Contains("@"))
                {
                    // For "u/p@h:1521/db" the split gives "u", "p@h:1521" and "db". Without any
                    // '/' the lookup at index 1 throws, and Parse returns an unsuccessful result.
                    var loc = dataSource.Split('/');
                    var authBlob = loc[1];
                    var slugBlob = loc.Skip(2).FirstOrDefault(s => s.Length > 0) ?? string.Empty;

                    // This is the text after the '@' in the second segment, "h:1521" in the
                    // example above; if that segment has no '@', IndexOf gives -1 and the whole
                    // segment is kept.
                    var hostBlob = authBlob.Substring(authBlob.IndexOf('@') + 1);

                    if (!string.IsNullOrEmpty(hostBlob))
                    {
                        var portSeparator = hostBlob.IndexOf(':');
                        host = portSeparator == -1 ? hostBlob : hostBlob.Substring(0, portSeparator);
                    }

                    // When nothing follows '@', the first non-empty '/' segment after it, taken
                    // before any ':', gives the host. "u/p@//h:1521/db" gives "h".
                    hostBlob = slugBlob.IndexOf(':') > -1
                        ? slugBlob.Substring(0, slugBlob.IndexOf(':'))
                        : slugBlob;

                    // The segment after the slashes is only a fallback, used when the '@' part
                    // gave no host.
                    if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(hostBlob))
                    {
                        host = hostBlob;
                    }
                }
                else
                {
                    // Host name
                    var stopIndex = dataSource.IndexOfAny(StopChars);
                    // "db1:1521/orcl" gives "db1"; a value with neither stop character is used as
                    // the host unchanged.
                    host = stopIndex == -1 ? dataSource : dataSource.Substring(0, stopIndex);
                }
            }

            if (string.IsNullOrEmpty(port))
            {
                // Runs on the whole data source, so it also covers the "@" and bare forms and
                // descriptors without PORT=; "u/p@h:1521/db" matches ":1521".
                var match = new Regex(":[\\d]{1,6}").Match(dataSource);
                if(match.Success)
                {
                    // Drops the leading ':' to leave "1521".
                    port = match.Value.Substring(1, match.Value.Length - 1);
                }
            }

            // Check for not null host to indicate that a match has been made. Port can be blank without problem.
            if (host == null || string.IsNullOrEmpty(host))
            {
                Logger.Warn("Failed to parse host value from host field of connection string. Database component will not be reported.");
                return new ParseResult();
            }

            // Database name
            return new ParseResult
            {
                Success = true,
                Database = GetValue(builder, mapping.DatabaseKeys),
                Host = host,
                Port = port,
                Protocol = protocol
            };
        }
    }
}
