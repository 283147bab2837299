/*
 * Turns an ADO-style connection string and its connection type into a DatabaseComponentInfo.
 * ParseGenericDbComponent splits the string on semicolons and then splits each segment on an
 * equals sign. It matches the keys case-insensitively against aliases for host, port, database and
 * user. GetVendor supplies the vendor name from the type. Unrecognised keys and malformed segments
 * are skipped, so any field without a match stays null.
 */
using System;
using DalteNo.Logging;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using Telrario.Core.Shared.Systems.Logging;

namespace LanlaTra.Product.Inventory
{
    public class DbConnectionStringUtil
    {
        /// <summary>
        /// Parses the connection string and pulls out the relevant information and
        /// stores it as a <see cref="DatabaseComponentInfo"/>.
        /// example of connection string: "Data Source=db1.example,8238;Initial Catalog=myDB"
        /// https://learn.microsoft.com/en-us/previous-versions/windows/desktop/aa343476(v=msdn.10)?redirectedfrom=MSDN#handling-string-delimiters
        /// </summary>
        public static DatabaseComponentInfo ParseGenericDbComponent(string connectionString, DatabaseConnectionType dbType)
        {
            var vendor = GetVendor(dbType);
            // For example, MySQL gives "ado:mysql", while Unknown gives just "ado".
            var urlScheme = "ado" + (dbType != DatabaseConnectionType.Unknown ? ":" + dbType.ToString().ToLowerInvariant() : "");
            var strs = StringSplitUtil.Split(connectionString, StringSplitUtil.SemicolonSeparator);
            // An empty split returns only the vendor, with a null url scheme. A string with no
            // recognised keys still carries the scheme.
            if (strs.Length == 0)
            {
                return new DatabaseComponentInfo(vendor, null, null, null, null, null);
            }
            string? parsedHost = null;
            int? parsedPort = null;
            string? parsedDatabase = null;
            string? parsedUser = null;
            for (var i = 0; i < strs.Length; i++)
            {
                var strArray = StringSplitUtil.Split(strs[i], StringSplitUtil.EqualsSeparator);
                // Segments that do not split into exactly one key and one value are dropped.
                if (strArray.Length != 2)
                {
                    // non-standard connection strings: ignore
                    continue;
                }

                var keyStr = strArray[0].Trim();
                var valueStr = strArray[1].Trim();

                // map of keys to their optional values (rightmost key wins)
                if (keyStr.Equals("Data Source", StringComparison.OrdinalIgnoreCase) ||
                    keyStr.Equals("Server", StringComparison.OrdinalIgnoreCase) || keyStr.Equals("Host", StringComparison.OrdinalIgnoreCase))
                {
                    // The host keeps any ",port" suffix as written, so the summary's Data Source
                    // example yields host "db1.example,8238" and a null port.
                    parsedHost = valueStr;
                    continue;
                }

                // A non-numeric Port value fails TryParse and matches none of the later checks, so
                // it is ignored.
                if (keyStr.Equals("Port", StringComparison.OrdinalIgnoreCase) && int.TryParse(valueStr, out var portNum))
                {
                    parsedPort = portNum;
                    continue;
                }

                if (keyStr.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) ||
                    keyStr.Equals("Database", StringComparison.OrdinalIgnoreCase))
                {
                    parsedDatabase = valueStr;
                    continue;
                }

                if (keyStr.Equals("User ID", StringComparison.OrdinalIgnoreCase) || keyStr.Equals("Uid", StringComparison.OrdinalIgnoreCase))
                {
                    parsedUser = valueStr;
                    continue;
                }
            }

            return new DatabaseComponentInfo(vendor, parsedHost, parsedPort, parsedDatabase, parsedUser, urlScheme);
        }

        private static string GetVendor(DatabaseConnectionType dbType)
        {
            // OleDb and ODBC map to "Unknown" like unlisted values, though the url scheme still
            // names them, for example "ado:odbc".
            return dbType switch
            {
                DatabaseConnectionType.Unknown => "Unknown",
                DatabaseConnectionType.OleDb => "Unknown",
                DatabaseConnectionType.ODBC => "Unknown",
                DatabaseConnectionType.SqlServer => "SqlServer",
                DatabaseConnectionType.Oracle => "Oracle",
                DatabaseConnectionType.MySQL => "MySQL",
                DatabaseConnectionType.DB2 => "DB2",
                _ => "Unknown",
            };
        }
    }
}
