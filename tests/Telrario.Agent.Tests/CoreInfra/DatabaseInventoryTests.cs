using DalteNo.TeamServerMessages.AppUpdate;
using LanlaTra.Product.Inventory.Database;
using LanlaTra.Product.Inventory.Database.Parsers;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// The database part of the application inventory: the parts of a connection the application
    /// opened, read from its connection string by the parser and mapping for its database type.
    /// </summary>
    public class DatabaseInventoryTests
    {
        private static ParseResult Parse(DatabaseConnectionType type, string connectionString)
        {
            return new ParserFactory().GetParserForDatabaseType(type).Parse(connectionString, new MappingSelector().GetMapping(type));
        }

        [Fact]
        public void Sql_server_connection_string_gives_protocol_host_port_and_database()
        {
            var result = Parse(DatabaseConnectionType.SqlServer, @"Data Source=tcp:db1,1433\inst;Initial Catalog=shop;User Id=app");

            Assert.True(result.Success);
            Assert.Equal("tcp", result.Protocol);
            Assert.Equal("db1", result.Host);
            Assert.Equal("1433", result.Port);
            Assert.Equal("shop", result.Database);
        }

        [Fact]
        public void Sql_server_named_instance_with_a_port_gives_host_and_port()
        {
            var result = Parse(DatabaseConnectionType.SqlServer, @"Data Source=db1\inst,1433;Initial Catalog=shop");

            Assert.Equal("db1", result.Host);
            Assert.Equal("1433", result.Port);
        }

        [Fact]
        public void Connection_string_without_a_host_is_not_reported()
        {
            Assert.False(Parse(DatabaseConnectionType.SqlServer, "Initial Catalog=shop").Success);
        }

        [Fact]
        public void Builder_reports_a_sql_server_component_with_vendor_and_url()
        {
            Assert.True(new DatabaseComponentBuilder().TryBuild(DatabaseConnectionType.SqlServer, @"Data Source=tcp:db1,1433\inst;Initial Catalog=shop", null, out var component));

            Assert.Equal("MSSQL", component.Vendor);
            Assert.Equal("db", component.Type);
            Assert.Equal("tcp://db1:1433/shop", component.Url);
        }
    }
}
