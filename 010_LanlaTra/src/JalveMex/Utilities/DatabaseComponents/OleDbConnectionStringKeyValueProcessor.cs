namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class OleDbConnectionStringKeyValueProcessor : IConnectionStringKeyValueProcessor
    {
        /// <inheritdoc />
        public IConnectionStringKeyValue Vendor { get; } =
            new ConnectionStringKeyValue(value => "System.Data.OleDb(SQLOLEDB)");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue RemoteHost { get; } =
            new ConnectionStringKeyValue(
                GenericConnectionStringKeyValueProcessor.GetGenericServerOrServer,
                "data source","server");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue RemotePort { get; } =
            new ConnectionStringKeyValue(
                GenericConnectionStringKeyValueProcessor.GetGenericServerOrServerPort,
                "data source","server");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue DatabaseName { get; } =
            new ConnectionStringKeyValue("initial catalog");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue UserName { get; } =
            new ConnectionStringKeyValue("user id");
        
        /// <inheritdoc />
        public IConnectionStringKeyValue UrlScheme { get; } =
            new ConnectionStringKeyValue(value => "oledb:sqloledb");
    }
}
