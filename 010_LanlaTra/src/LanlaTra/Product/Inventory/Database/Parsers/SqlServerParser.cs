/*
 * Parses SQL Server connection strings. The host comes from the mapping's host keys, and when the
 * port or protocol lookups give nothing, those values are taken from the host value itself. The
 * port is split off at ',' before the protocol prefix is removed at ':'. So "tcp:db1,1433" first
 * gives port "1433" and host "tcp:db1", then protocol "tcp" and host "db1". Exceptions are logged
 * and, like a missing host, give an unsuccessful result.
 */
using DalteNo.Logs;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using System;
using System.Data.Common;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public class SqlServerParser : BaseParser
    {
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

            // Reached only after an exception; Success is false.
            return new ParseResult();
        }

        private ParseResult ParseConnectionString(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            var builder = new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };

            var host = GetValue(builder, mapping.HostKeys);
            if (string.IsNullOrEmpty(host))
            {
                Logger.Warn("Failed to find required host field from connection string. Database component will not be reported.");
                return new ParseResult();
            }

            var protocol = GetValue(builder, mapping.ProtocolKeys);
            var port = GetValue(builder, mapping.PortKeys);
            if (string.IsNullOrEmpty(port))
            {
                // The SQL Server host form is "server,port\instance". For example, "db1,1433\inst"
                // gives port "1433" and host "db1", and so does "db1\inst,1433". The instance part
                // is dropped along with the port.
                var portSeparator = host.IndexOf(',');
                // The split happens only when a comma follows the first character; "db1\inst" with
                // no comma keeps the instance in the host.
                if (portSeparator > 0)
                {
                    var start = portSeparator + 1;
                    // Holds the end index of the port, not a length: the first '\' after the
                    // comma, or the end of the string. For "db1,1433" this is 8.
                    var length = host.IndexOf('\\', start);
                    if (length == -1)
                    {
                        length = host.Length;
                    }

                    // A '\' before the comma does not end the port; the host is cut there
                    // instead of at the comma.
                    if (length > start)
                    {
                        var number = length - start;
                        port = host.Substring(start, number);
                    }
                    var instance = host.IndexOf('\\');
                    // For "tcp:db1,1433" the comma is at index 7, so the host becomes "tcp:db1",
                    // and the protocol step below splits it further.
                    host = host.Substring(0, instance > 0 && instance < portSeparator ? instance : portSeparator);
                }
            }

            if (string.IsNullOrEmpty(protocol))
            {
                var protocolSeparator = host.IndexOf(':');
                if (protocolSeparator > 0)
                {
                    protocol = host.Substring(0, protocolSeparator);
                    host = host.Substring(protocolSeparator + 1);
                }
            }

            // Any casing of "TCPIP" becomes "tcp"; a prefix such as "np" is kept unchanged.
            if (string.Equals(protocol, "TCPIP", StringComparison.OrdinalIgnoreCase))
            {
                protocol = "tcp";
            }
            
            return new ParseResult
            {
                Success = true,
                Database = GetValue(builder, mapping.DatabaseKeys),
                Protocol = protocol,
                Port = port,
                Host = host
            };
        }

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SqlServerParser");
    }
}
