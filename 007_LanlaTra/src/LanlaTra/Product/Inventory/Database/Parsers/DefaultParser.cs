using System;
using System.Data.Common;
using DalteNo.Logs;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Default connection string parser that makes no assumptions.
    /// </summary>
    public class DefaultParser : BaseParser
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("DefaultParser");

        /// <summary>
        /// Parses the connection and forwards to private hidden method to catch exceptions.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        public override ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            // Any failure, including a malformed connection string, is logged and turned into an
            // unsuccessful result instead of being thrown.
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
        /// Parses a connection string to parse out relevant properties and
        /// return them as a parsed result.
        /// </summary>
        private ParseResult ParseConnectionString(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            var csStringBuilder = new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };

            // Get the resource value
            var host = GetValue(csStringBuilder, mapping.HostKeys);

            // Without a host nothing useful can be reported, so an empty result with Success false
            // is returned.
            if (string.IsNullOrEmpty(host))
            {
                Logger.Warn("Failed to find required host field from connection string. Database component will not be reported.");

                return new ParseResult();
            }

            string protocol;
            int indexOfDelimiter;

            // If its TCP/ protocol it will be set
            protocol = GetValue(csStringBuilder, mapping.ProtocolKeys);

            // Grab the port from the Data Source.
            var port = GetValue(csStringBuilder, mapping.PortKeys);

            // look for ':' and if there split remainder by ':'
            indexOfDelimiter = host.IndexOf(':');

            // An index above zero is required so that a leading ':' is not taken as a port
            // separator. Example: "db1:5000" gives host "db1" and port "5000".
            if (indexOfDelimiter > 0)
            {
                // An explicit port key takes precedence over a port embedded in the host.
                if (string.IsNullOrEmpty(port))
                {
                    port = host.Substring(indexOfDelimiter + 1);
                }

                host = host.Substring(0, indexOfDelimiter);
            }

            // "TCPIP" is normalised to "tcp"; any other protocol value passes through unchanged,
            // and it may be null.
            if (string.Equals(protocol, "TCPIP", StringComparison.OrdinalIgnoreCase))
            {
                protocol = "tcp";
            }

            // Return result
            return new ParseResult
            {
                Success = true,
                Protocol = protocol,
                Host = host,
                Port = port,
                Database = GetValue(csStringBuilder, mapping.DatabaseKeys)
            };
        }
    }
}
