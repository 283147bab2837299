/*
 * Turns a semicolon-separated key=value connection string into a DatabaseComponentInfo, taking the
 * vendor name from the connection type and picking out host, port, database and user name by
 * case-insensitive key.
 */
namespace LanlaTra.Inventory;

using Common.TeamServerMessages.AppUpdate;
using Common.Utilities;
using System;

public class DbConnectionStringUtil
{
    /// <summary>
    /// Parses generic database string
    /// </summary>
    public static DatabaseComponentInfo ParseGenericDbComponent(string connectionString, DatabaseConnectionType dbType)
    {
        var vendor = GetVendor(dbType);
        string? host = null;
        string? databaseName = null;
        string? userName = null;
        int? port = null;
        // Scheme is "ado" for Unknown, otherwise "ado:" plus the lower-cased enum name, so
        // SqlServer gives "ado:sqlserver".
        var scheme = dbType is DatabaseConnectionType.Unknown
                    ? "ado"
                    : "ado:" + dbType.ToString().ToLowerInvariant();

        var components = StringSplitUtil.Split(connectionString, StringSplitUtil.SemicolonSeparator);

        // When splitting yields no members the result carries only the vendor, and scheme is null
        // here even though it was computed above.
        if (components.Length is 0)
        {
            return new(vendor, null, null, null, null, null);
        }

        for (int index = 0; index < components.Length; index++)
        {
            var member = components[index];
            var keyValue = StringSplitUtil.Split(member, StringSplitUtil.EqualsSeparator);
            // A member that does not split into exactly two parts around the equals separator,
            // such as a bare flag, is skipped.
            if (keyValue.Length is not 2)
            {
                continue;
            }

            string key = keyValue[0].Trim();
            string val = keyValue[1].Trim();

            // Later members win, so "Server=a;Host=b" leaves host as "b". For example
            // "Server=db1;Port=1433;Database=app;User ID=me" gives host db1, port 1433, database
            // app and user me.
            if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("Server", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                host = val;
                continue;
            }
            else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase) &&
                 int.TryParse(val, out var temp))
            {
                port = temp;
                continue;
            }
            else if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("Database", StringComparison.OrdinalIgnoreCase))
            {
                databaseName = val;
                continue;
            }
            else if (key.Equals("User ID", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("Uid", StringComparison.OrdinalIgnoreCase))
            {
                userName = val;
                continue;
            }
        }

        return new(vendor, host, port, databaseName, userName, scheme);
    }

    /// <summary>
    /// Gets database vendor, Used as a backup db vendor detection
    /// </summary>
    private static string GetVendor(DatabaseConnectionType dbType) => dbType switch
    {
        DatabaseConnectionType.Unknown => "Unknown",
        DatabaseConnectionType.OleDb => "Unknown",
        DatabaseConnectionType.ODBC => "Unknown",
        DatabaseConnectionType.SqlServer => "SqlServer",
        DatabaseConnectionType.Oracle => "Oracle",
        DatabaseConnectionType.MySQL => "MySQL",
        DatabaseConnectionType.DB2 => "DB2",
        _ => "Unknown"
    };
}
