/*
 * Describes how to read an ODBC connection string. Both the host and the port come from the
 * "server" key, split at its first comma. The database name comes from "initial catalog" before
 * "database", and the user from "user id" before "uid". The vendor and scheme entries ignore the
 * value and return fixed text.
 */
using System;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class OdbcConnectionStringKeyValueProcessor : IConnectionStringKeyValueProcessor
    {
        /// <inheritdoc />
        public IConnectionStringKeyValue Vendor { get; } =
            new ConnectionStringKeyValue(value => "System.Data.Odbc({SQL Server Native Client 11.0})");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue RemoteHost { get; } =
            new ConnectionStringKeyValue(GetRemoteHost, "server");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue RemotePort { get; } =
            new ConnectionStringKeyValue(GetRemotePort, "server");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue DatabaseName { get; } =
            new ConnectionStringKeyValue("initial catalog", "database");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue UserName { get; } =
            new ConnectionStringKeyValue("user id", "uid");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue UrlScheme { get; } =
            new ConnectionStringKeyValue(value => "odbc:{sql server native client 11.0}");

        /// <summary>
        /// Gets the remote host from the connection string
        /// </summary>
        /// <param name="value">The database connection string</param>
        /// <returns>The remote host</returns>
        public static string GetRemoteHost(string value)
        {
            if (value == null)
            {
                return null;
            }
            // The host is everything before the first comma: "srv01,1433" gives "srv01". With no
            // comma, the whole value is kept, and any backslash in it is turned into a slash later
            // when the URL is built.
            int indexOfComma = value.IndexOf(',');
            if (indexOfComma != -1)
            {
                return value.Substring(0, indexOfComma);
            }
            return value;
        }

        /// <summary>
        /// Gets the remote port from the connection string
        /// </summary>
        /// <param name="value">The database connection string</param>
        /// <returns>The remote port</returns>
        public static string GetRemotePort(string value)
        {
            if (value == null)
            {
                return null;
            }
            // The port is everything after the first comma: "srv01,1433" gives "1433".
            int indexOfComma = value.IndexOf(',');
            if (indexOfComma != -1)
            {
                return value.Substring(indexOfComma + 1);
            }
            // Without a comma there is no port, so null is returned and the populator leaves the
            // port out of the URL.
            return null;
        }
    }
}
