/*
 * Turns a semicolon-separated key=value connection string into a DatabaseComponentInfo. It reads
 * host, port, database name and user name from the common key spellings and derives the vendor and
 * URL scheme from the connection type. Keys are trimmed and matched case-insensitively, and
 * unknown keys are ignored.
 */
using System;
using DalteNo;
using DalteNo.Logs;
using DalteNo.OpenTelemetry;
using DalteNo.Utilities;
using LanlaTra.Utilities;

namespace LanlaTra.Inventory
{
    public class DbConnectionStringUtil
    {
        public static DatabaseComponentInfo ParseGenericDbComponent(string connectionString, TeamServerMessages.AppUpdate.DatabaseConnectionType dbType)
        {
            var vendor = GetVendor(dbType);
            // The scheme is "ado:" plus the lower-cased enum name, so SqlServer gives
            // "ado:sqlserver"; only Unknown gives plain "ado".
            var urlScheme = dbType != TeamServerMessages.AppUpdate.DatabaseConnectionType.Unknown
                ? $"ado:{dbType.ToString().ToLowerInvariant()}"
                : "ado";

            var splitC = StringSplitUtil.Split(connectionString, StringSplitUtil.SemicolonSeparator);

            if (splitC.Length == 0)
            {
                // With no segments the result carries only the vendor, and the URL scheme is left
                // null too, unlike the normal return.
                return new DatabaseComponentInfo(vendor, null, null, null, null, null);
            }

            string remoteHost = null;
            string databaseName = null;
            string userName = null;
            int? remotePort = null;
            for (int i = 0; i < splitC.Length; i++)
            {
                var splitPair = StringSplitUtil.Split(splitC[i], StringSplitUtil.EqualsSeparator);
                // A segment that does not split into exactly two parts, such as a bare flag, is
                // skipped.
                if (splitPair.Length != 2)
                    continue;

                var key = splitPair[0].Trim();
                var value = splitPair[1].Trim();
                if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("Server", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                {
                    // If a host key appears more than once, the last one wins, and the same holds
                    // for the other fields.
                    remoteHost = value;
                }
                else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase))
                {
                    // A port that is not a valid integer is ignored and leaves any earlier port in
                    // place.
                    if (int.TryParse(value, out var port))
                    {
                        remotePort = port;;
                    }
                }
                else if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase)
                         || key.Equals("Database", StringComparison.OrdinalIgnoreCase))
                {
                    databaseName = value;
                }
                else if (key.Equals("User ID", StringComparison.OrdinalIgnoreCase)
                         || key.Equals("Uid", StringComparison.OrdinalIgnoreCase))
                {
                    userName = value;
                }
            }

            // For "Server=db1; Port=1433; Database=app; Uid=sa" with SqlServer, this gives vendor
            // "SqlServer", host "db1", port 1433, database "app", user "sa" and scheme
            // "ado:sqlserver".
            return new DatabaseComponentInfo(vendor, remoteHost, remotePort, databaseName, userName, urlScheme);
        }

        private static string GetVendor(Common.TeamServerMessages.AppUpdate.DatabaseConnectionType dbType)
        {
            switch (dbType)
            {
                // OleDb and ODBC get vendor "Unknown" even though their URL scheme still names
                // them, for example "ado:odbc".
                case Common.TeamServerMessages.AppUpdate.DatabaseConnectionType.Unknown:
                case Common.TeamServerMessages.AppUpdate.DatabaseConnectionType.OleDb:
                case Common.TeamServerMessages.AppUpdate.DatabaseConnectionType.ODBC:
                    return "Unknown";
                case Common.TeamServerMessages.AppUpdate.DatabaseConnectionType.SqlServer:
                    return "SqlServer";
                case Common.TeamServerMessages.AppUpdate.DatabaseConnectionType.Oracle:
                    return "Oracle";
                case Common.TeamServerMessages.AppUpdate.DatabaseConnectionType.MySQL:
                    return "MySQL";
                case Common.TeamServerMessages.AppUpdate.DatabaseConnectionType.DB2:
                    return "DB2";
                default:
                    return "Unknown";
            }
        }
    }
}
