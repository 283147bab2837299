/*
 * Empty key lists for Redis; RedisParser never reads the mapping and splits the raw string into
 * endpoints itself.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class RedisMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { };
        public string[] PortKeys { get; } = { };
        public string[] DatabaseKeys { get; } = { };
    }
}
