/*
 * Names the keys for an Oracle connection: four host keys including dbq, and no protocol or port
 * keys.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class OracleMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { "server", "data source", "host" , "dbq"};
        public string[] PortKeys { get; } = { };
        public string[] DatabaseKeys { get; } = { "database" };
    }
}
