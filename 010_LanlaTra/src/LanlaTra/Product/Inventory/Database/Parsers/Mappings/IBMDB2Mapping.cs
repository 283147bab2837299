/*
 * Candidate key names for IBM DB2 connection strings; DefaultParser reads them, and a "protocol"
 * value of "TCPIP" is reported as "tcp".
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
