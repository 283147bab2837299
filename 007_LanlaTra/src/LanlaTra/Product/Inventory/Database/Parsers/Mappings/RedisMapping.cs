/*
 * Every key list is empty, so none of the fields can be found through this mapping's keys.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class RedisMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new string[0];
        public string[] HostKeys { get; } = new string[0];
        public string[] PortKeys { get; } = new string[0];
        public string[] DatabaseKeys { get; } = new string[0];
    }
}
