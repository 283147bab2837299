/*
 * Candidate key names for PostgreSQL; PostgresParser never reads protocol keys and always reports
 * "tcp", and "location" can name the database.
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
