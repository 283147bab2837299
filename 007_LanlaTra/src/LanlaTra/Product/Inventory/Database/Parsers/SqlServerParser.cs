namespace LanlaTra.Product.Inventory.Database.Parsers
{
    using System;
    using Common.Logs;
    using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
    using NLog;

    /// <summary>
    /// This class parses SQL Server connection string
    /// </summary>
    public class SqlServerParser : BaseParser
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SqlServerParser");

        /// <summary>
        /// Parse the connection string and return the tuple of <host, port>
        /// </summary>
        /// <param name="connectionString">the connection string to parse</param>
        /// <param name="mapping">The mapping for this database</param>
        /// <returns>the parsed host and port</returns>
        public override ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            // Any exception from parsing is logged and swallowed, so a malformed connection string
            // yields an unsuccessful result instead of failing the caller.
            try
            {
                return this.ParseConnectionString(connectionString, mapping);
            }
            catch (Exception e)
            {
                Logger.Warn($"Error parsing connection string: {e}");
            }

            return new ParseResult();
        }

        private ParseResult ParseConnectionString(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            // DbConnectionStringBuilder splits key=value pairs and matches keys
            // case-insensitively, so the mapping keys can be lowercase.
            var parser = new System.Data.Common.DbConnectionStringBuilder();
            parser.ConnectionString = connectionString;

            var host = GetValue(parser, mapping.HostKeys);

            // Without a host the result is not reported at all, so the remaining fields are not
            // read.
            if (string.IsNullOrEmpty(host))
            {
                Logger.Warn("Failed to find required host field from connection string. Database component will not be reported.");
                return new ParseResult();
            }

            var protocol = GetValue(parser, mapping.ProtocolKeys);
            var port = GetValue(parser, mapping.PortKeys);

            if (string.IsNullOrEmpty(port))
            {
                // port may be separated by comma: ex: Data Source=myServerAddress,1433
                var sqlPortSpecifierIndex = host.IndexOf(',');
                // Greater than zero rather than not -1: a leading comma would leave an empty host,
                // so it is not treated as a port separator.
                if (sqlPortSpecifierIndex > 0)
                {
                    var postCommaIndex = sqlPortSpecifierIndex + 1;

                    // check for named instance (and port concurrently!): ex: Data Source=myServerAddress,1433\myInstanceName
                    var sqlPortAndInstanceSpecifierIndex = host.IndexOf('\\', postCommaIndex);
                    // No backslash means the port runs to the end of the host string, e.g.
                    // "myServer,1433" gives port "1433".
                    if (sqlPortAndInstanceSpecifierIndex == -1)
                    {
                        sqlPortAndInstanceSpecifierIndex = host.Length;
                    }

                    // Guards against a backslash right after the comma, which would give an empty
                    // port length. A backslash before the comma does not end the port.
                    if (sqlPortAndInstanceSpecifierIndex > postCommaIndex)
                    {
                        // For "myServer,1433\inst" the comma is at 8 and the backslash at 13, so
                        // the length is 13 - 9 = 4 and the port is "1433".
                        var portLength = sqlPortAndInstanceSpecifierIndex - postCommaIndex;
                        port = host.Substring(postCommaIndex, portLength);
                    }

                    // The host is cut at the comma even when no port was taken, so the instance
                    // name after the comma is dropped too, and so is one before the comma.
                    var instanceIndex = host.IndexOf('\\');
                    host = host.Substring(0, instanceIndex > 0 && instanceIndex < sqlPortSpecifierIndex ? instanceIndex : sqlPortSpecifierIndex);
                }
            }

            // This runs after the port split, so for "tcp:myServer,1433" the host is already
            // "tcp:myServer" when the prefix is removed.
            if (string.IsNullOrEmpty(protocol))
            {
                // protocol may be in the host string: ex: Data Source=tcp:myServerAddress,1433;
                var protocolSpecifierIndex = host.IndexOf(':');
                if (protocolSpecifierIndex > 0)
                {
                    protocol = host.Substring(0, protocolSpecifierIndex);
                    host = host.Substring(protocolSpecifierIndex + 1);
                }
            }

            // Normalizes the TCPIP spelling to "tcp" so both forms are reported the same way.
            if (string.Equals("TCPIP", protocol, StringComparison.OrdinalIgnoreCase))
            {
                protocol = "tcp";
            }

            return new ParseResult
            {
                Success = true,
                Database = GetValue(parser, mapping.DatabaseKeys),
                Protocol = protocol,
                Port = port,
                Host = host
            };
        }
    }
}
