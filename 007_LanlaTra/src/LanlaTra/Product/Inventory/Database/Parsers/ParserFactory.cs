using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Factory for selecting and creating a connection string parser.
    /// </summary>
    public class ParserFactory
    {
        /// <summary>
        /// Gets a connection string parser based on the known database type.
        /// </summary>
        /// <param name="dbType"></param>
        /// <returns></returns>
        public IConnectionStringParser GetParserForDatabaseType(DatabaseConnectionType dbType)
        {
            // Only Oracle, SqlServer, PostgreSQL and Redis have dedicated parsers; every other
            // type, including Unknown, uses DefaultParser.
            switch (dbType)
            {
                case DatabaseConnectionType.Oracle:
                {
                    return new OracleParser();
                }

                case DatabaseConnectionType.SqlServer:
                {
                    return new SqlServerParser();
                }

                case DatabaseConnectionType.PostgreSQL:
                {
                    return new PostgresParser();
                }

                case DatabaseConnectionType.Redis:
                {
                    return new RedisParser();
                }
            }

            return new DefaultParser();
        }
    }
}
