/*
 * Candidate key names for OleDb connection strings; "data source" is listed first for the host and
 * "initial catalog" first for the database.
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
