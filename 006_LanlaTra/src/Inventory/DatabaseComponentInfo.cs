/*
 * Extracts a vendor, host, port, database name and user name from a semicolon-separated database
 * connection string and packages them with a URL scheme as a DatabaseComponentInfo. The connection
 * type chooses the vendor label and scheme. The connection string supplies everything else, read
 * as key=value pairs.
 */
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using System;

namespace LanlaTra.Inventory
{
    public record DatabaseComponentInfo(string Vendor, string RemoteHost, int? RemotePort, string DatabaseName, string UserName, string UrlScheme);

    public class DbConnectionStringUtil
    {
        public static DatabaseComponentInfo ParseGenericDbComponent(string connectionString, DatabaseConnectionType dbType)
        {
            string vendor = GetVendor(dbType);
            // Example: MYSQL gives "ado:mysql", while plain ADO gives just "ado".
            string scheme = dbType != DatabaseConnectionType.ADO ? "ado:" + dbType.ToString().ToLowerInvariant() : "ado";

            string[] pairs = StringSplitUtil.Split(connectionString, StringSplitUtil.SemicolonSeparator);
            string dataSource = null;
            string databaseName = null;
            string userName = null;
            int? port = null;
            // With no pairs at all, only the vendor is reported, and the scheme is left null too.
            if (pairs.Length > 0)
            {
                foreach (var keyValuePair in pairs)
                {
                    string[] pair = StringSplitUtil.Split(keyValuePair, StringSplitUtil.EqualsSeparator);
                    // Segments that don't split into exactly two parts are skipped. Keys and
                    // values are trimmed and matched case-insensitively, and a repeated key keeps
                    // its last value.
                    if (pair.Length == 2)
                    {
                        var key = pair[0].Trim();
                        var value = pair[1].Trim();
                        // Example: "Server=db1;Port=1433;Database=Sales;User ID=app" gives host
                        // "db1", port 1433, database "Sales" and user "app". Any other key, such
                        // as a password, is ignored.
                        if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase)
                            || key.Equals("Server", StringComparison.OrdinalIgnoreCase)
                            || key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                        {
                            dataSource = value;
                        }
                        else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int parsedPort))
                        {
                            port = parsedPort;
                        }
                        else if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) || key.Equals("Database", StringComparison.OrdinalIgnoreCase))
                        {
                            databaseName = value;
                        }
                        else if (key.Equals("User ID", StringComparison.OrdinalIgnoreCase) || key.Equals("Uid", StringComparison.OrdinalIgnoreCase))
                        {
                            userName = value;
                        }
                    }
                }

                return new DatabaseComponentInfo(vendor, dataSource, port, databaseName, userName, scheme);
            }
            else
            {
                return new DatabaseComponentInfo(vendor, null, null, null, null, null);
            }
        }

        /// <summary>
        /// Connection types not listed here, including ADO, are reported as "Unknown".
        /// </summary>
        private static string GetVendor(DatabaseConnectionType dbType)
        {
            return dbType switch
            {
                DatabaseConnectionType.SQLSERVER => "SqlServer",
                DatabaseConnectionType.ORACLE => "Oracle",
                DatabaseConnectionType.MYSQL => "MySQL",
                DatabaseConnectionType.DB2 => "DB2",
                _ => "Unknown",
            };
        }
    }
}
