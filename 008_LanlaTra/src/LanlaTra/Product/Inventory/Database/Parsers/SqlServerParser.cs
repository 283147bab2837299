/*
 * Splits a SQL Server connection string into host, port, protocol and database. Parse wraps
 * ParseConnectionString and turns any exception into a logged warning and an empty ParseResult.
 * DbConnectionStringBuilder parses the string into key-value pairs, and a host is required. When
 * the port or protocol keys yield nothing, those values are cut out of a host value shaped like
 * tcp:server\instance,port.
 */
using DalteNo.Logs;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using System;
using System.Data.Common;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public class SqlServerParser : BaseParser
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SqlServerParser");

        public override ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            try
            {
                // A malformed connection string makes DbConnectionStringBuilder throw; the caller
                // gets a warning here instead of an exception.
                return ParseConnectionString(connectionString, mapping);
            }
            catch (Exception e)
            {
                Logger.Warn($"Error parsing connection string: {e}");
            }

            return new ParseResult();
        }

        private ParseResult ParseConnectionString(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            var startOfSqlInstance = 0;

            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var get = builder;

            var db = GetValue(get, mapping.HostKeys);
            var host = db;
            // Without a host, nothing else is read and the empty ParseResult is returned.
            if (string.IsNullOrEmpty(host))
            {
                Logger.Warn("Failed to find required host field from connection string. Database component will not be reported.");
                return new ParseResult();
            }

            // extract port
            var protocol = GetValue(get, mapping.ProtocolKeys);
            var port = GetValue(get, mapping.PortKeys);
            // The host is split only when no port key matched, so a host like db1,1433 keeps its
            // comma if a port key is also set.
            if (string.IsNullOrEmpty(port))
            {
                // find where the port delimiter starts 
                var lastIndexOfPortDeliniator = host.IndexOf(',');
                // Uses the first comma, and a comma at position 0 is ignored. For tcp:db1,1433 the
                // comma is at 7, the port is 1433 and the host becomes tcp:db1.
                if (lastIndexOfPortDeliniator > 0)
                {
                    startOfSqlInstance = lastIndexOfPortDeliniator + 1;
                    // For "db1,1433\SQLEXPRESS", the comma is at 3 and the backslash at 8, so the
                    // port is "1433". A backslash before the comma does not end the port.
                    var instanceMarkerIndex2 = host.IndexOf('\\', startOfSqlInstance);
                    if (instanceMarkerIndex2 == -1)
                    {
                        instanceMarkerIndex2 = host.Length;
                    }
                    // A trailing comma, as in db1, leaves no characters for a port, so port keeps
                    // the value the lookup returned.
                    if (instanceMarkerIndex2 > startOfSqlInstance)
                    {
                        var portLength = instanceMarkerIndex2 - startOfSqlInstance;
                        port = host.Substring(startOfSqlInstance, portLength);
                    }
                    // Everything from the comma onward is dropped from the host, including any
                    // instance name after the port, and so is an instance name before the comma.
                    var instanceStart = host.IndexOf('\\');
                    host = host.Substring(0, instanceStart > 0 && instanceStart < lastIndexOfPortDeliniator ? instanceStart : lastIndexOfPortDeliniator);
                }
            }

            // extract protocol
            if (string.IsNullOrEmpty(protocol))
            {
                var lastIndexOfProtocolDelimiter = host.IndexOf(':');
                // Continuing with tcp:db1, the colon at 3 gives protocol tcp and host db1; a
                // leading colon is not treated as a delimiter.
                if (lastIndexOfProtocolDelimiter > 0)
                {
                    protocol = host.Substring(0, lastIndexOfProtocolDelimiter);
                    host = host.Substring(lastIndexOfProtocolDelimiter + 1);
                }
            }

            // TCPIP in any casing becomes tcp; other protocols pass through unchanged.
            if (string.Equals(protocol, "TCPIP", StringComparison.OrdinalIgnoreCase))
            {
                protocol = "tcp";
            }
            
            return new ParseResult
            {
                Success = true,
                Database = GetValue(get, mapping.DatabaseKeys),
                Protocol = protocol,
                Port = port,
                Host = host
            };
        }
    }
}
