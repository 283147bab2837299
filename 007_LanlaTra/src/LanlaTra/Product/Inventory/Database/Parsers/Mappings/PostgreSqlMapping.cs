/*
 * Host has three candidate keys, port one, and database two, location among them; the protocol
 * list is empty and holds no key.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class PostgreSqlMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new string[0];
        public string[] HostKeys { get; } = new[] { "host", "server", "data source" };
        public string[] PortKeys { get; } = new[] { "port" };
        public string[] DatabaseKeys { get; } = new[] { "database", "location" };
    }
}
