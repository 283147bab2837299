namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class PostgresqlConnectionStringKeyValueProcessor : IConnectionStringKeyValueProcessor
    {
        /// <inheritdoc />
        public IConnectionStringKeyValue Vendor { get; } =
            new ConnectionStringKeyValue(value => "PostgreSQL");

        /// <inheritdoc />
        public IConnectionStringKeyValue RemoteHost { get; } =
            new ConnectionStringKeyValue(
                GenericConnectionStringKeyValueProcessor.GetGenericServerOrServerPortEqualsChar,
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
            new ConnectionStringKeyValue("uid","user id");

        /// <inheritdoc />
        public IConnectionStringKeyValue UrlScheme { get; } =
            new ConnectionStringKeyValue(value => "ado:postgresql");
    }
}
