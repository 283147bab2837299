/*
 * Names the connection string keys that may hold each field for this mapping: one for protocol,
 * three for host, one for port and two for database.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class IbmDb2Mapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new[] { "protocol" };

        public string[] HostKeys { get; } = new[] { "network address", "server", "hostname" };

        public string[] PortKeys { get; } = new[] { "port" };

        public string[] DatabaseKeys { get; } = new[] { "database", "initial catalog" };
    }
}
