/*
 * Turns a semicolon-separated key=value connection string into a DatabaseComponentInfo. The vendor
 * name and URL scheme come only from the connection type. Host, port, database and user are picked
 * out of the string by matching known key aliases. ParseGenericDbComponent splits the string into
 * items, splits each item into a key and a value, trims both and compares keys case-insensitively,
 * while GetVendor maps the enum to a fixed name.
 */
using DalteNo.Utilities;

namespace DalteNo.Parsing
{
    public class DbConnectionStringUtil
    {
        // AD-HOC connection string parsing
        public static DatabaseComponentInfo ParseGenericDbComponent(string connectionString,
            TeamServerMessages.AppUpdate.DatabaseConnectionType dbType)
        {
            var vendor = GetVendor(dbType);
            // The scheme is "ado" plus the lower-cased enum member name, e.g. SqlServer gives
            // "ado:sqlserver"; Unknown gives plain "ado".
            var urlScheme = dbType != TeamServerMessages.AppUpdate.DatabaseConnectionType.Unknown
                ? $"ado:{dbType.ToString().ToLowerInvariant()}"
                : "ado";

            var connectionStringItems = StringSplitUtil.Split(connectionString, StringSplitUtil.SemicolonSeparator);

            string remoteHost = null;
            int? remotePort = default;
            string database = null;
            string uid = null;

            // With no items, the result carries only the vendor; host, port, database, user and
            // scheme are all left null.
            if (connectionStringItems.Length == 0) {
                return new DatabaseComponentInfo(vendor, null, default, null, null, null);
            }

            // general syntax looks like: element1; element2; element3; etc;
            for (var index = 0; index < connectionStringItems.Length; index++) {
                // split by "="
                var keyValuePair = StringSplitUtil.Split(connectionStringItems[index], StringSplitUtil.EqualsSeparator);
                // Items that do not yield exactly two parts are skipped rather than failing the
                // parse.
                if (keyValuePair.Length != 2) {
                    continue;
                }

                var key = keyValuePair[0].Trim();
                var value = keyValuePair[1].Trim();

                // KEY-2-VALUE parsing
                if (key.Equals("Data Source", System.StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Server", System.StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Host", System.StringComparison.OrdinalIgnoreCase)) {
                    // A later alias overwrites an earlier one, so with "Server=a; Host=b" the host
                    // ends up "b".
                    remoteHost = value;
                }
                else if (key.Equals("Port", System.StringComparison.OrdinalIgnoreCase)) {
                    // A non-numeric port such as "abc" is ignored, leaving the port null or at an
                    // earlier valid value.
                    if (int.TryParse(value, out int port)) {
                        remotePort = port;
                    }
                }
                else if (key.Equals("Initial Catalog", System.StringComparison.OrdinalIgnoreCase) ||
                         key.Equals("Database", System.StringComparison.OrdinalIgnoreCase)) {
                    database = value;
                }
                else if (key.Equals("User ID", System.StringComparison.OrdinalIgnoreCase) ||
                         key.Equals("Uid", System.StringComparison.OrdinalIgnoreCase)) {
                    uid = value;
                }
            }

            return new DatabaseComponentInfo(vendor, remoteHost, remotePort, database, uid, urlScheme);
        }

        private static string GetVendor(TeamServerMessages.AppUpdate.DatabaseConnectionType dbType)
        {
            // Only four connection types have a name; every other value, including Unknown, maps
            // to "Unknown".
            switch (dbType) {
            case TeamServerMessages.AppUpdate.DatabaseConnectionType.SqlServer:
                return "SqlServer";
            case TeamServerMessages.AppUpdate.DatabaseConnectionType.Oracle:
                return "Oracle";
            case TeamServerMessages.AppUpdate.DatabaseConnectionType.MySQL:
                return "MySQL";
            case TeamServerMessages.AppUpdate.DatabaseConnectionType.DB2:
                return "DB2";
            default:
                return "Unknown";
            }
        }
    }
}
