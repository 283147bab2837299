/*
 * Names the connection string keys that may hold each field; the protocol list is empty, so no key
 * is looked up for it.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class MySqlMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new string[0];

        public string[] HostKeys { get; } = new[] { "network address", "server", "data source" };

        public string[] PortKeys { get; } = new[] { "port" };

        public string[] DatabaseKeys { get; } = new[] { "database" };
    }
}
