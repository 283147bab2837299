/*
 * Turns a database connection string and driver name into an inventory component that describes a
 * remote database. TryBuild first settles the database type through the type helper, then uses
 * that type to choose both a parser and a field mapping, and parses the string with them. On
 * success it fills the vendor, host and port, plus a URL joined by CoalesceUrlParts. On a failed
 * parse it returns false and leaves the component null.
 */
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;
using LanlaTra.Product.Inventory.Database.Parsers;
using NLog;

namespace LanlaTra.Product.Inventory.Database
{
    public class DatabaseComponentBuilder : IDatabaseComponentBuilder
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DatabaseComponentBuilder));

        private readonly DatabaseTypeHelper _databaseTypeHelper = new DatabaseTypeHelper();
        private readonly ParserFactory _parserFactory = new ParserFactory();
        private readonly MappingSelector _mappingSelector = new MappingSelector();

        public bool TryBuild(DatabaseConnectionType dbType, string connectionString, string driverName, out ApplicationInventoryComponent component)
        {
            component = null;

            // The caller's dbType is replaced by the helper's answer, so the parser, the mapping
            // and the vendor name below all follow the resolved type.
            dbType = _databaseTypeHelper.DetermineDatabaseType(dbType, connectionString, driverName);

            ParseResult result;
            {
                var parser = _parserFactory.GetParserForDatabaseType(dbType);

                var mapping = _mappingSelector.GetMapping(dbType);

                result = parser.Parse(connectionString, mapping);
            }

            if (!result.Success)
            {
                Logger.Debug("Failed to parse connection string. Database component will not be reported.");
                return false;
            }

            // Types missing from the switch give a null vendor, but the component is still built
            // and true is returned.
            string vendorName = GetFriendlyVendorName(dbType);

            component = new ApplicationInventoryComponent
            {
                Vendor = vendorName,
                Type = "db",
                RemoteHost = result.Host,
                RemotePort = result.Port,
                Url = CoalesceUrlParts(result),
            };
            return true;
        }

        private string GetFriendlyVendorName(DatabaseConnectionType dbType)
        {
            switch (dbType)
            {
                case DatabaseConnectionType.SqlServer: return "MSSQL";
                case DatabaseConnectionType.Oracle: return "Oracle";
                case DatabaseConnectionType.MySQL: return "MySQL";
                case DatabaseConnectionType.DB2: return "IBMDB2";
                case DatabaseConnectionType.PostgreSQL: return "PostgreSQL";
                case DatabaseConnectionType.Redis: return "Redis";
                default: return null;
            }
        }

        private string CoalesceUrlParts(ParseResult result)
        {
            var url = new StringBuilder();

            if (result.Protocol != null)
            {
                // The protocol is lowercased, and "://" is added only when a protocol is present,
                // so a URL without one starts at the host.
                if (!string.IsNullOrEmpty(result.Protocol))
                {
                    url.Append(result.Protocol.ToLower());
                    url.Append("://");
                }
            }
            
            // Backslashes, as in a server\instance host, become slashes so the host reads as a URL
            // path.
            var host = result.Host.Replace("\\", "/");
            url.Append(host);

            if (!string.IsNullOrEmpty(result.Port))
            {
                url.Append(":");
                url.Append(result.Port);
            }

            if (!string.IsNullOrEmpty(result.Database))
            {
                url.Append("/");
                url.Append(result.Database);
            }

            return url.ToString();
        }
    }
}
