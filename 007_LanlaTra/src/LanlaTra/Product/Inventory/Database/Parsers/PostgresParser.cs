using DalteNo.Logs;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using System;
using System.Data.Common;
using System.Linq;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Parses Postgres connection strings.  The Host field is parsed to retrieve
    /// other values like Port and Protocol based on documented patterns.
    /// </summary>
    public class PostgresParser : BaseParser
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("PostgresParser");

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
        /// Protocol is always reported as "tcp" for Postgres, because no protocol key is read.
        /// </summary>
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

            // Sample formal connection strings, multi-key, host, port, database, username, password
            var port = GetValue(csStringBuilder, mapping.PortKeys);

            // look for ':' and if there split remainder by ':'
            var indexOfDelimiter = host.IndexOf(':');

            // any port colon found implies trailing value is the port
            if (indexOfDelimiter > 0)
            {
                if (string.IsNullOrEmpty(port))
                {
                    port = host.Substring(indexOfDelimiter + 1);
                }

                host = host.Substring(0, indexOfDelimiter);
            }

            // Return result
            return new ParseResult
            {
                Success = true,
                Protocol = "tcp",
                Host = host,
                Port = port,
                Database = GetValue(csStringBuilder, mapping.DatabaseKeys)
            };
        }
    }
}
