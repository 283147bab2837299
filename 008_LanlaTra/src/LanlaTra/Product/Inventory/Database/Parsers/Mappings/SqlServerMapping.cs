/*
 * Names the keys for a SQL Server connection; when the protocol or port lookups come back empty,
 * SqlServerParser takes those values from the host instead.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class SqlServerMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { "" };
        public string[] HostKeys { get; } = { "server", "data source" };
        public string[] PortKeys { get; } = { "" };
        public string[] DatabaseKeys { get; } = { "database", "initial catalog" };
    }
}
