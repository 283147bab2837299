namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public partial class SqlServerConnectionStringKeyValueProcessor : IConnectionStringKeyValueProcessor
    {
        /// <inheritdoc />
        public IConnectionStringKeyValue Vendor { get; }

        /// <inheritdoc />
        public IConnectionStringKeyValue RemoteHost { get; }

        /// <inheritdoc />
        public IConnectionStringKeyValue RemotePort { get; }

        /// <inheritdoc />
        public IConnectionStringKeyValue DatabaseName { get; } =
            new ConnectionStringKeyValue("initial catalog","database");

        /// <inheritdoc />
        public IConnectionStringKeyValue UserName { get; } =
            new ConnectionStringKeyValue("user id","uid");

        /// <inheritdoc />
        public IConnectionStringKeyValue UrlScheme { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public SqlServerConnectionStringKeyValueProcessor():this("SqlServer","ado:sql"){}

        /// <summary>
        /// Constructor for a vendor that writes its server as SQL Server does ("host,port\\instance")
        /// </summary>
        protected SqlServerConnectionStringKeyValueProcessor(string vendor, string urlScheme)
        {
            Vendor = new ConnectionStringKeyValue(value => vendor);
            RemoteHost = new ConnectionStringKeyValue(GetRemoteHost, "data source", "server", "address", "addr", "network address");
            RemotePort = new ConnectionStringKeyValue(GetRemotePort, "data source", "server", "address", "addr", "network address");
            UrlScheme = new ConnectionStringKeyValue(value => urlScheme);
        }

        /// <summary>
        /// Gets the remote host from the connection string
        /// </summary>
        /// <param name="value">The database connection string</param>
        /// <returns>The remote host</returns>
        private static string GetRemoteHost(string value)
        {
            if (value == null)
            {
                return null;
            }

            // A comma separates host and port: "srv,1433" gives "srv". An instance such as
            // "srv\inst" stays whole, and its backslash is turned into a slash in the URL.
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
        private static string GetRemotePort(string value)
        {
            if (value == null)
            {
                return null;
            }
            int indexOfComma = value.IndexOf(',');
            int nonePresent = -1;
            if (indexOfComma != nonePresent)
            {
                int startIndex = value.IndexOf(',') + 1;
                // The port ends at a backslash after the comma, if there is one: "srv,1433\inst"
                // gives "1433", and without one it runs to the end.
                int checkSlashBeforeComma = value.IndexOf('\\', startIndex) != -1 ? value.IndexOf('\\', startIndex) : value.Length;
                // startIndex is at least 1 here because the comma was found.
                if (startIndex > 0)
                {
                    return value.Substring(startIndex, checkSlashBeforeComma - startIndex);
                }
            }
            return null;
        }
    }
}
