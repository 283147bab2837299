/*
 * Turns a database connection string into an inventory component of type "db". The factory picks a
 * per-database processor, DbConnectionStringBuilder splits the string into keys, and each
 * processor entry names the keys to look for and a function to apply to the value found. The
 * vendor, host, port, database, user and scheme that come out are then joined into a URL. No state
 * is kept between calls beyond the injected factory.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.Product.Inventory;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <summary>
    /// Database component populator
    /// </summary>
    public class DatabaseComponentPopulator : IDatabaseComponentPopulator
    {
        private readonly IDatabaseConnectionStringKeyValueProcessorFactory
            _databaseConnectionStringKeyValueProcessorFactory;

        /// <summary>
        /// Database Component populator
        /// </summary>
        /// <param name="databaseConnectionStringTraitFactory">The database connection string key-value factory</param>
        public DatabaseComponentPopulator(
            IDatabaseConnectionStringKeyValueProcessorFactory databaseConnectionStringTraitFactory)
        {
            _databaseConnectionStringKeyValueProcessorFactory = databaseConnectionStringTraitFactory;
        }

        /// <inheritdoc />
        public ApplicationInventoryComponent PopulateDatabaseComponent(DatabaseConnectionType dbType,
            string connectionString)
        {
            var traitProcesor = _databaseConnectionStringKeyValueProcessorFactory.Create(dbType);
            // Setting ConnectionString parses the whole string at once, and a malformed string
            // makes the setter throw; nothing in this method catches it.
            var dbComponentInfo = Process(new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            }, traitProcesor);
            // RemotePort is a nullable int, so a missing or unparsable port becomes an empty
            // string here rather than null.
            return new ApplicationInventoryComponent
            {
                Vendor = dbComponentInfo.Vendor,
                Type = "db",
                RemotePort = dbComponentInfo.RemotePort.ToString(),
                Url = CoalesceUrlParts(dbComponentInfo)
            };
        }

        private static DatabaseComponentInfo Process(DbConnectionStringBuilder dbConnectionStringBuilder,
            IConnectionStringKeyValueProcessor keyValueProcesor)
        {
            var vendor = ProcessKeyValuePair(dbConnectionStringBuilder, keyValueProcesor.Vendor);
            var remoteHost =
                NormalizeHostname(ProcessKeyValuePair(dbConnectionStringBuilder, keyValueProcesor.RemoteHost));
            // Text that int.TryParse rejects, whether null or non-numeric, yields a null port, and
            // CoalesceUrlParts then leaves the port out of the URL.
            var remotePort = int.TryParse(ProcessKeyValuePair(dbConnectionStringBuilder, keyValueProcesor.RemotePort),
                out var p)
                ? p
                : (int?)null;
            var databaseName = ProcessKeyValuePair(dbConnectionStringBuilder, keyValueProcesor.DatabaseName);
            var userName = ProcessKeyValuePair(dbConnectionStringBuilder, keyValueProcesor.UserName);
            var urlScheme = ProcessKeyValuePair(dbConnectionStringBuilder, keyValueProcesor.UrlScheme);
            return new DatabaseComponentInfo(vendor, remoteHost, remotePort, databaseName, userName, urlScheme);
        }

        private static string ProcessKeyValuePair(DbConnectionStringBuilder connectionStringBuilder,
            IConnectionStringKeyValue connectionStringKeyValue)
        {
            // The processor runs even when no key matched and value is null. That is how entries
            // built with no keys, such as Vendor and UrlScheme, still return their fixed text. Any
            // exception a processor throws is swallowed, and that field becomes null.
            var key = GetKeyValuePair(connectionStringBuilder, connectionStringKeyValue.Keys);
            var value = key?.Value;
            try
            {
                return connectionStringKeyValue.Processor(value);
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Gets the key value pair from the connection string builder
        /// </summary>
        /// <param name="connectionStringBuilder">The database connection string builder</param>
        /// <param name="possibleKeys">The possible keys to look for</param>
        /// <returns>The key-value pair (or null of the key is not present)</returns>
        public static KeyValuePair<string, string>? GetKeyValuePair(DbConnectionStringBuilder connectionStringBuilder,
            IEnumerable<string> possibleKeys)
        {
            // Keys are tried in the order given and the first one present wins, so for SQL Server
            // "data source" is preferred over "server". DbConnectionStringBuilder matches keys
            // case-insensitively. A null key list, or one with no match, yields null.
            var key = possibleKeys?.FirstOrDefault(k => connectionStringBuilder.ContainsKey(k));
            var value = key == null ? null : connectionStringBuilder[key].ToString() ?? string.Empty;
            return key == null || value == null ? (KeyValuePair<string, string>?)null : new KeyValuePair<string, string>(key, value);
        }

        /// <summary>
        /// Normalize the hostname for this environment
        /// </summary>
        /// <param name="host">The hostname</param>
        /// <returns>The normalized hostname</returns>
        public static string NormalizeHostname(string host)
        {
            var isHostLoopback = host != null && new[] { ".", "localhost" }.Contains(host) ||
                                 (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
            return host == null ? null : isHostLoopback ? Dns.GetHostName() : host;
        }

        /// <summary>
        /// Coalesce the url parts together to a value
        /// </summary>
        /// <param name="dbInfo">The database info</param>
        /// <returns>The Database URL</returns>
        private string CoalesceUrlParts(DatabaseComponentInfo dbInfo)
        {
            var retVal = $"{dbInfo.UrlScheme}://{dbInfo.RemoteHost?.Replace("\\", "/")}";

            if (dbInfo.RemotePort != null)
            {
                retVal += $":{dbInfo.RemotePort}";
            }

            if (!string.IsNullOrEmpty(dbInfo.DatabaseName))
            {
                retVal += $"/{dbInfo.DatabaseName}";
            }

            if (!string.IsNullOrEmpty(dbInfo.UserName))
            {
                retVal += $"/{dbInfo.UserName}";
            }

            return retVal;
        }
    }
}
