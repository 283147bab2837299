/*
 * Maps a DatabaseConnectionType to the connection string key lists from which a parser's Parse
 * reads host, port, protocol and database. A new mapping object is built on every call, and any
 * type without its own case falls to UnknownMapping.
 */
using DalteNo.TeamServerMessages.AppUpdate;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public class MappingSelector
    {
        public IConnectionStringPropertyMapping GetMapping(DatabaseConnectionType databaseType)
        {
            switch (databaseType)
            {
                case DatabaseConnectionType.SqlServer:
                    return new SqlServerMapping();
                case DatabaseConnectionType.OleDb:
                    return new OleDbMapping();
                case DatabaseConnectionType.ODBC:
                    return new OdbcMapping();
                case DatabaseConnectionType.Oracle:
                    return new OracleMapping();
                case DatabaseConnectionType.MySQL:
                    return new MySqlMapping();
                case DatabaseConnectionType.DB2:
                    return new IbmDb2Mapping();
                case DatabaseConnectionType.PostgreSQL:
                    return new PostgreSqlMapping();
                case DatabaseConnectionType.Redis:
                    return new RedisMapping();
                // Covers every DatabaseConnectionType value not named above, with generic server
                // and database keys.
                default:
                    return new UnknownMapping();
            }
        }
    }
}
