/*
 * Host may come from server or data source, and database from database, initial catalog or
 * location; protocol and port have no keys.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class UnknownMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new string[0];

        public string[] HostKeys { get; } = new[] { "server", "data source" };

        public string[] PortKeys { get; } = new string[0];

        public string[] DatabaseKeys { get; } = new[] { "database", "initial catalog", "location" };
    }
}
