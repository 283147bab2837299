/*
 * Key names covering common spellings: host from server or data source, database from database,
 * initial catalog or location, and no protocol or port keys.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class UnknownMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { "server", "data source" };
        public string[] PortKeys { get; } = { };
        public string[] DatabaseKeys { get; } = { "database", "initial catalog", "location" };
    }
}
