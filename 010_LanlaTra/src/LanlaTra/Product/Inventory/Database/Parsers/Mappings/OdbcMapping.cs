/*
 * Candidate key names for ODBC connection strings; with no port keys, a port can only come from a
 * "server" value written as "host:port".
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
