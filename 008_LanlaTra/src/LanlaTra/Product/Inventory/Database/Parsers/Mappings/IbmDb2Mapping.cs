/*
 * Names the connection-string keys read for each part of an IBM Db2 connection, with three
 * candidate host keys and two for the database.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class IbmDb2Mapping : IConnectionStringPropertyMapping
    {
        public string[] ProtocolKeys { get; } = { "protocol" };
        public string[] HostKeys { get; } = { "network address", "server", "hostname" };
        public string[] PortKeys { get; } = { "port" };
        public string[] DatabaseKeys { get; } = { "database", "initial catalog" };
    }
}
