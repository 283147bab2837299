/*
 * Parses PostgreSQL connection strings through the mapping's key lists, splitting a "host:port"
 * host value and always reporting the protocol as "tcp". Exceptions are logged and, like a missing
 * host, give an unsuccessful result.
 */
using DalteNo.Logs;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using System;
using System.Data.Common;

namespace LanlaTra.Product.Inventory.Database.Parsers
{ 
    public class PostgresParser : BaseParser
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

            var port = GetValue(builder, mapping.PortKeys);
            var portSeparator = host.IndexOf(':');
            // A port key found in the string wins over the port in the host value, but ":port" is
            // still cut from the host. With no port key, "pg1:5433" gives host "pg1" and port
            // "5433". A leading ':' is not treated as a separator.
            if (portSeparator > 0)
            {
                if (string.IsNullOrEmpty(port))
                {
                    port = host.Substring(portSeparator + 1);
                }

                host = host.Substring(0, portSeparator);
            }

            // The protocol is fixed and not read from the string.
            return new ParseResult
            {
                Success = true,
                Protocol = "tcp",
                Host = host,
                Port = port,
                Database = GetValue(builder, mapping.DatabaseKeys)
            };
        }

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("PostgresParser");
    }
}
