/*
 * Candidate key names for Oracle; OracleParser reads the host key's value as a data source and
 * derives the port and protocol from it.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class OracleMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { "server", "data source", "host", "dbq" };
        public string[] PortKeys { get; } = { };
        public string[] DatabaseKeys { get; } = { "database" };
    }
}
