namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class MySqlConnectionStringKeyValueProcessor : IConnectionStringKeyValueProcessor
    {
        /// <inheritdoc />
        public IConnectionStringKeyValue Vendor { get; } =
            new ConnectionStringKeyValue(value => "MySQL");

        /// <inheritdoc />
        public IConnectionStringKeyValue RemoteHost { get; } =
            new ConnectionStringKeyValue(
                GenericConnectionStringKeyValueProcessor.GetGenericServerOrServer,
                "server");

        /// <inheritdoc />
        public IConnectionStringKeyValue RemotePort { get; } =
            new ConnectionStringKeyValue(
                GenericConnectionStringKeyValueProcessor.GetGenericServerOrServerPort,
                "server");

        /// <inheritdoc />
        public IConnectionStringKeyValue DatabaseName { get; } =
            new ConnectionStringKeyValue("database");

        /// <inheritdoc />
        public IConnectionStringKeyValue UserName { get; } =
            new ConnectionStringKeyValue("user id", "uid");

        /// <inheritdoc />
        public IConnectionStringKeyValue UrlScheme { get; } =
            new ConnectionStringKeyValue(value => "ado:mysql");
    }
}
