/*
 * All four key lists are empty, so this mapping finds no part of a connection string by key name.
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
