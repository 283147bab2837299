/*
 * Parses an ADO-style connection string into a DatabaseComponentInfo holding vendor, host, port,
 * database name, user name and a type tag. The vendor and type tag come from the connection type
 * alone. The string is split on semicolons and each segment on equals, and recognised keys fill
 * the remaining fields.
 */
using System;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;

namespace LanlaTra.Inventory
{
    public class DbConnectionStringUtil
    {
        private static string GetVendor(DatabaseConnectionType dbType)
        {
            // Only four types have a vendor name; OleDb, ODBC, Unknown and any other value fall to
            // "Unknown".
            switch (dbType)
            {
                case DatabaseConnectionType.SqlServer:
                    return "SqlServer";
                case DatabaseConnectionType.Oracle:
                    return "Oracle";
                case DatabaseConnectionType.MySQL:
                    return "MySQL";
                case DatabaseConnectionType.DB2:
                    return "DB2";
                case DatabaseConnectionType.Unknown:
                case DatabaseConnectionType.OleDb:
                case DatabaseConnectionType.ODBC:
                default:
                    return "Unknown";
            }
        }

        public static DatabaseComponentInfo ParseGenericDbComponent(string connectionString, DatabaseConnectionType dbType)
        {
            string vendor = GetVendor(dbType);
            // For example MySQL gives "ado:mysql" and Unknown gives "ado", while OleDb gives
            // "ado:oledb" even though its vendor is "Unknown".
            string usualDbType = dbType == DatabaseConnectionType.Unknown ? "ado" : $"ado:{dbType.ToString().ToLowerInvariant()}";

            var pairs = StringSplitUtil.Split(connectionString, StringSplitUtil.SemicolonSeparator);
            if (pairs.Length == 0)
            {
                // With no segments only the vendor is set, and the type tag is returned as null
                // too.
                return new DatabaseComponentInfo(vendor, null, null, null, null, null);
            }

            string host = null;
            string key = null;
            string value = null;
            int? port = null;
            string database = null;
            string username = null;

            for (var i = 0; i < pairs.Length; i++)
            {
                var pair = StringSplitUtil.Split(pairs[i], StringSplitUtil.EqualsSeparator);
                // Segments that don't split into exactly a key and a value are skipped.
                if (pair.Length != 2)
                {
                    continue;
                }
                // Keys match case-insensitively after trimming, and a repeated key overwrites the
                // earlier value, so "Server=a;Host=b" yields host b.
                key = pair[0].Trim();
                value = pair[1].Trim();

                if (
                    key.Equals("Data Source", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Server", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Host", StringComparison.OrdinalIgnoreCase)
                )
                {
                    // The value is kept whole, so "Server=db,1433" leaves the port inside the host
                    // string.
                    host = value;
                }
                else

                    // extract port information
                    if (key.Equals("Port", StringComparison.OrdinalIgnoreCase))
                {
                    int tmpPort;
                    // A non-numeric port is ignored, keeping any earlier parsed port or null.
                    if (int.TryParse(value, out tmpPort))
                    {
                        port = tmpPort;
                    }
                }
                else

                    // extract db name
                    if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Database", StringComparison.OrdinalIgnoreCase))
                {
                    database = value;
                }
                else

                    // extract username
                    if (key.Equals("User ID", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Uid", StringComparison.OrdinalIgnoreCase))
                {
                    username = value;
                }
            }

            return new DatabaseComponentInfo(vendor, host, port, database, username, usualDbType);
        }
    }
}
