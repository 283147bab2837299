/*
 * Turns an ADO.NET-style connection string and its connection type into a DatabaseComponentInfo.
 * The connection type alone fixes the vendor name and URL scheme. The string is split on
 * semicolons into fields, each field is split on equals into a key and a value, and recognised
 * keys fill in the host, port, database and user.
 */
using System;
using DalteNo.TeamServerMessages.AppUpdate;
using static DalteNo.Utilities.StringSplitUtil;

namespace DalteNo.Parsing;

public class DbConnectionStringUtil
{
    /// <summary>
    /// Fields are read left to right, and a later recognised key overwrites an earlier one, so
    /// "Server=a;Host=b" yields host b. Keys it does not recognise, such as Password, are dropped.
    /// </summary>
    public static DatabaseComponentInfo ParseGenericDbComponent(string connectionString, DatabaseConnectionType dbType)
    {
        string vendor = GetVendor(dbType);
        // The enum member name is lowercased and prefixed: SqlServer gives "ado:sqlserver" and
        // OleDb gives "ado:oledb", while Unknown gives plain "ado".
        string urlScheme = dbType != DatabaseConnectionType.Unknown ? $"ado:{dbType.ToString().ToLowerInvariant()}" : "ado";

        string[] connectionStringFields = Split(connectionString, SemicolonSeparator);

        // With no fields, only the vendor is filled in, and every other property, including the
        // scheme, is null.
        if (connectionStringFields.Length == 0)
        {
            return new DatabaseComponentInfo(vendor, RemoteHost: null, RemotePort: null, DatabaseName: null, UserName: null, UrlScheme: null);
        }

        string remoteHost = null;
        int? remotePort = null;
        string databaseName = null;
        string userName = null;

        for (int i = 0; i < connectionStringFields.Length; i++)
        {
            string[] keyValuePair = Split(connectionStringFields[i], EqualsSeparator);

            // A field that does not split into exactly one key and one value is ignored.
            if (keyValuePair.Length != 2)
            {
                continue;
            }

            // Because keys and values are trimmed, " Port = 1433 " still matches and parses to
            // 1433.
            string key = keyValuePair[0].Trim();
            string value = keyValuePair[1].Trim();

            if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Server", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                remoteHost = value;
                continue;
            }

            // A Port whose value is not an integer fails TryParse, falls through the remaining
            // checks without matching any of them, and leaves remotePort unchanged.
            if (key.Equals("Port", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value, out int port))
            {
                remotePort = port;
                continue;
            }

            if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Database", StringComparison.OrdinalIgnoreCase))
            {
                databaseName = value;
                continue;
            }

            if (key.Equals("User ID", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Uid", StringComparison.OrdinalIgnoreCase))
            {
                userName = value;
            }
        }

        return new DatabaseComponentInfo(vendor, remoteHost, remotePort, databaseName, userName, urlScheme);
    }

    /// <summary>
    /// OleDb and ODBC map to "Unknown", the same result as Unknown itself and any unlisted enum
    /// value.
    /// </summary>
    private static string GetVendor(DatabaseConnectionType dbType) =>
        dbType switch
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
