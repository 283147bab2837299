/*
 * Names the connection-string keys read for a MySQL connection; there is no protocol key, so
 * protocol lookups have nothing to match.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class MySqlMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { "network address", "server", "data source" };
        public string[] PortKeys { get; } = { "port" };
        public string[] DatabaseKeys { get; } = { "database" };
    }
}
