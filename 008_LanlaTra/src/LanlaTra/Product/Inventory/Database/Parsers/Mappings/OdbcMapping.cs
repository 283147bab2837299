/*
 * Names the keys for an ODBC connection: only server and database, with no protocol or port keys.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class OdbcMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { "server" };
        public string[] PortKeys { get; } = { };
        public string[] DatabaseKeys { get; } = { "database" };
    }
}
