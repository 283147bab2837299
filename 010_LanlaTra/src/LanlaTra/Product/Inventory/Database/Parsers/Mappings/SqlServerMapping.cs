/*
 * Candidate key names for SQL Server; when the protocol or port lookups give nothing,
 * SqlServerParser derives them from the host value.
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
