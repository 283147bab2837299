/*
 * Turns a connection string into host, port, protocol and database for database types with no
 * dedicated parser, looking each field up through the key lists of the mapping it is given. A
 * missing host or any exception gives an unsuccessful, empty ParseResult, and a port written into
 * the host value as "host:port" is split off the host.
 */
using DalteNo.Logs;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using System;
using System.Data.Common;
using System.Net.Sockets;

namespace LanlaTra.Product.Inventory.Database.Parsers
{ 
    /// <summary>
    /// Parser for any unlisted or unknown database types.
    /// </summary>
    public class DefaultParser : BaseParser
    {
        public override ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            // Exceptions, such as the one DbConnectionStringBuilder throws for a malformed string,
            // are logged here so callers receive a result instead.
            try
            {
                return ParseConnectionString(connectionString, mapping);
            }
            catch (Exception exception)
            {
                Logger.Warn($"Error parsing connection string: {exception}");
            }

            // Success defaults to false and every field to null.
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

            // Standard format for hostname is "<host>:<port>". The port field is sometimes omitted, but the colon is still present.
            var portSeparatorIndex = host.IndexOf(':');

            // Greater than zero so that a leading ':' is not taken as a separator. With no port
            // key, "db1:5000" gives host "db1" and port "5000", and "db1:" gives an empty port.
            if (portSeparatorIndex > 0)
            {
                // Only take the port from the host value if no port field was found
                if (string.IsNullOrEmpty(port))
                {
                    port = host.Substring(portSeparatorIndex + 1);
                }

                host = host.Substring(0, portSeparatorIndex);
            }

            // The comparison ignores case, so "tcpip" also becomes "tcp"; other values pass
            // through unchanged.
            if (string.Equals(protocol, "TCPIP", StringComparison.OrdinalIgnoreCase))
            {
                protocol = "tcp";
            }

            return new ParseResult
            {
                Success = true,
                Protocol = protocol,
                Host = host,
                Port = port,
                Database = GetValue(builder, mapping.DatabaseKeys)
            };
        }
        
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("DefaultParser");
    }
}
