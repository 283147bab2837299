/*
 * Chooses a parser for a DatabaseConnectionType and creates a new one on each call. Oracle, SQL
 * Server, PostgreSQL and Redis have their own parsers, and every other type, MySQL, ODBC, OleDb
 * and DB2 included, uses DefaultParser.
 */
using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public class ParserFactory
    {
        public IConnectionStringParser GetParserForDatabaseType(DatabaseConnectionType dbType)
        {
            switch (dbType)
            {
                case DatabaseConnectionType.Oracle:
                    return new OracleParser();

                case DatabaseConnectionType.SqlServer:
                    return new SqlServerParser();

                case DatabaseConnectionType.PostgreSQL:
                    return new PostgresParser();

                case DatabaseConnectionType.Redis:
                    return new RedisParser();

                default:
                    return new DefaultParser();
            }
        }
    }
}
