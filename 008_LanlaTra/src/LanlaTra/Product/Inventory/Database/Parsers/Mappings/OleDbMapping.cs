/*
 * Names the keys for an OLE DB connection: host from data source or server, and database from
 * initial catalog or database.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class OleDbMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { "data source", "server" };
        public string[] PortKeys { get; } = { };
        public string[] DatabaseKeys { get; } = { "initial catalog", "database" };
    }
}
