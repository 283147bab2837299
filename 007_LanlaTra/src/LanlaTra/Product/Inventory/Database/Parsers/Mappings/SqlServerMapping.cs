/*
 * Host comes from server or data source, and database from database or initial catalog; protocol
 * and port each list one empty-string entry. When those lookups yield nothing, the SQL Server
 * parser reads port and protocol from the host text instead.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    public class SqlServerMapping : IConnectionStringPropertyMapping
    {
        // See https://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnectionstringbuilder%28v=vs.110%29.aspx
        public string[] ProtocolKeys { get; } = new[] { "" };

        public string[] HostKeys { get; } = new[] { "server", "data source" };

        public string[] PortKeys { get; } = new[] { "" };

        public string[] DatabaseKeys { get; } = new[] { "database", "initial catalog" };
    }
}
