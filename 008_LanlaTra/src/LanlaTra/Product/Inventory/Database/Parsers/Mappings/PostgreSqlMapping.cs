/*
 * Names the keys for a PostgreSQL connection, taking the database from database or location and
 * the port from port.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class PostgreSqlMapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { };
        public string[] HostKeys { get; } = { "host", "server", "data source" };
        public string[] PortKeys { get; } = { "port" };
        public string[] DatabaseKeys { get; } = { "database", "location" };
    }
}
