/*
 * Pulls host, port, database and user out of a semicolon-separated key=value connection string
 * into an immutable record. The vendor label comes from the connection type through GetVendor, and
 * the URL scheme is "ado" or "ado:" plus the lowercased type name. The populator in this program
 * also calls the parser for ODBC and OLE DB strings and then replaces vendor and scheme with a
 * with-expression.
 */
using System;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.ApplicationActivity;


namespace LanlaTra.Product.Inventory
{
    /// <summary>
    /// Any field may be null; RemotePort stays null unless a Port entry parsed as an integer.
    /// </summary>
    public record DatabaseComponentInfo(
        string Vendor, string RemoteHost, int? RemotePort, string DatabaseName, string UserName, string UrlScheme
    );

    public class DbConnectionStringUtil
    {
        public static DatabaseComponentInfo ParseGenericDbComponent(
            string connectionString,
            DatabaseConnectionType dbType
        )
        {
            var vendor = GetVendor(dbType);
            // Example: MySQL gives "ado:mysql", while Unknown gives plain "ado".
            var urlScheme = dbType == DatabaseConnectionType.Unknown ? "ado" : $"ado:{dbType.ToString().ToLowerInvariant()}";

            string dataSource = null;
            int parsedPort;

            int? port = null;
            string databaseName = null;
            string userName = null;

            // Example: "Server=db1;Port=3306;Database=app;Uid=u" with MySQL yields MySQL, db1,
            // 3306, app, u and ado:mysql.
            var kvPairs = StringSplitUtil.Split(connectionString, StringSplitUtil.SemicolonSeparator);
            if (kvPairs.Length != 0)
            {
                for (var i = 0; i < kvPairs.Length; i++)
                {
                    var kvItem = StringSplitUtil.Split(kvPairs[i], StringSplitUtil.EqualsSeparator);

                    // An entry that does not split into exactly a key and a value is skipped
                    // instead of failing the whole parse.
                    if (kvItem.Length != 2)
                    {
                        continue;
                    }

                    var k = kvItem[0].Trim();
                    var v = kvItem[1].Trim();

                    // Keys match case-insensitively, and within a group the last entry wins, so
                    // "Server=a;Host=b" leaves the host as b.
                    if (k.Equals("Data Source", StringComparison.OrdinalIgnoreCase)
                        || k.Equals("Server", StringComparison.OrdinalIgnoreCase)
                        || k.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    {
                        dataSource = v;
                    }
                    else if (k.Equals("Port", StringComparison.OrdinalIgnoreCase)
                             && int.TryParse(v, out parsedPort))
                    {
                        // Reached only when the value parsed; a non-numeric Port matches no later
                        // branch, so it is dropped and the port stays null.
                        port = parsedPort;
                    }
                    else if (k.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase)
                             || k.Equals("Database", StringComparison.OrdinalIgnoreCase))
                    {
                        databaseName = v;
                    }
                    else if (k.Equals("User ID", StringComparison.OrdinalIgnoreCase)
                             || k.Equals("Uid", StringComparison.OrdinalIgnoreCase))
                    {
                        userName = v;
                    }
                }
                
                return new DatabaseComponentInfo(
                    vendor, dataSource, port, databaseName, userName, urlScheme
                );
            }

            // With no entries the URL scheme is null as well, while the vendor is still set.
            return new DatabaseComponentInfo(vendor, null, null, null, null, null);
        }

        private static string GetVendor(DatabaseConnectionType dbType)
        {
            // ODBC, OLE DB, Unknown and any unlisted value all map to "Unknown"; the ODBC and OLE
            // DB callers then overwrite it with a driver- or provider-based label.
            switch (dbType)
            {
                case DatabaseConnectionType.Unknown:
                case DatabaseConnectionType.OleDb:
                case DatabaseConnectionType.ODBC:
                    return "Unknown";
                case DatabaseConnectionType.SqlServer:
                    return "SqlServer";
                case DatabaseConnectionType.Oracle:
                    return "Oracle";
                case DatabaseConnectionType.MySQL:
                    return "MySQL";
                case DatabaseConnectionType.DB2:
                    return "DB2";
                default:
                    return "Unknown";
            }
        }
    }
}
