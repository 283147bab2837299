/*
 * Only host and database have keys here, server and database; the protocol and port lists are
 * empty.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class OdbcMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = new string[0];

        public string[] HostKeys { get; } = new[] { "server" };

        public string[] PortKeys { get; } = new string[0];

        public string[] DatabaseKeys { get; } = new[] { "database" };
    }
}
