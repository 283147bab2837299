using System;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class IbmDb2ConnectionStringKeyValueProcessor : IConnectionStringKeyValueProcessor
    {
        /// <inheritdoc />
        public IConnectionStringKeyValue Vendor { get; } =
            new ConnectionStringKeyValue(v => "DB2");
        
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
            new ConnectionStringKeyValue(v => "ado:db2");

        /// <summary>
        /// Gets the remote host from the connection string
        /// </summary>
        /// <param name="value">The database connection string</param>
        /// <returns>The remote host</returns>
        public static string GetRemoteHost(string value)
        {
            // DB2 gives "host:port" in the server key, so "db2host:50000" gives host "db2host".
            if (value == null)
            {
                return null;
            }
            int indexOfColon = value.IndexOf(':');
            if (indexOfColon != -1)
            {
                return value.Substring(0, indexOfColon);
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
            // Without a colon there is no port and null is returned, so the URL leaves the port
            // out. "db2host:50000" gives "50000".
            if (value == null || !value.Contains(':'))
            {
                return null;
            }
            return value.Substring(value.IndexOf(':') + 1);
        }
    }
}
