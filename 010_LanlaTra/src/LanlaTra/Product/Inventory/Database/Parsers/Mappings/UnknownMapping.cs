/*
 * Key names for any type without its own mapping: the host comes from "server" or "data source",
 * and the database from three keys.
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
