/*
 * Four keys, dbq among them, can name the host, and one key names the database; the protocol and
 * port lists are empty.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class OracleMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new string[0];

        public string[] HostKeys { get; } = new[] { "server", "data source", "host", "dbq" };

        public string[] PortKeys { get; } = new string[0];

        public string[] DatabaseKeys { get; } = new[] { "database" };
    }
}
