/*
 * Candidate key names for MySQL connection strings; the host may come from "network address",
 * "server" or "data source", and no protocol key is listed.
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
