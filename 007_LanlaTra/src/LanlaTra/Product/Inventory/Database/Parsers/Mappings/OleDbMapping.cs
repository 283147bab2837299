/*
 * Host may come from data source or server, and database from initial catalog or database;
 * protocol and port have no keys.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class OleDbMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new string[0];

        public string[] HostKeys { get; } = new[] { "data source", "server" };

        public string[] PortKeys { get; } = new string[0];

        public string[] DatabaseKeys { get; } = new[] { "initial catalog", "database" };
    }
}
