namespace JalveMex.Utilities.DatabaseComponents
{
    /// <summary>
    /// Value processors shared by the vendors whose server value is "host" or "host:port".
    /// </summary>
    public static class GenericConnectionStringKeyValueProcessor
    {
        /// <summary>
        /// The host of a server value: "db:3306" gives "db", "db" stays whole.
        /// </summary>
        public static string GetGenericServerOrServer(string value)
        {
            if (value == null)
            {
                return null;
            }

            int indexOfColon = value.IndexOf(':');
            return indexOfColon == -1 ? value : value.Substring(0, indexOfColon);
        }

        /// <summary>
        /// The port of a server value: "db:3306" gives "3306"; without a port, null.
        /// </summary>
        public static string GetGenericServerOrServerPort(string value)
        {
            int indexOfColon = value?.IndexOf(':') ?? -1;
            return indexOfColon == -1 ? null : value.Substring(indexOfColon + 1);
        }

        /// <summary>
        /// The host of a server value that may still carry its key: "host=db:5432" gives "db".
        /// </summary>
        public static string GetGenericServerOrServerPortEqualsChar(string value)
        {
            int indexOfEquals = value?.IndexOf('=') ?? -1;
            return GetGenericServerOrServer(indexOfEquals == -1 ? value : value.Substring(indexOfEquals + 1));
        }
    }
}
