/*
 * Turns a database type, typically one resolved by DatabaseTypeHelper, into the key mapping a
 * parser uses to look up host, port, protocol and database values. Each call builds a new mapping
 * object, so no state is shared between lookups.
 */
using DalteNo.TeamServerMessages.AppUpdate;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Chooses an appropriate connection string property mapping based on the database type.
    /// </summary>
    public class MappingSelector
    {
        /// <summary>
        /// Gets the correct mapping given the database type.  Unknown if it cannot be determined.
        /// </summary>
        /// <param name="databaseType"></param>
        /// <returns></returns>
        public IConnectionStringPropertyMapping GetMapping(DatabaseConnectionType databaseType)
        {
            // When the type comes from DatabaseTypeHelper, OleDb and ODBC only reach their own
            // mappings if the provider or driver text matched no known vendor.
            switch (databaseType)
            {
                case DatabaseConnectionType.SqlServer:
                { 
                    return new SqlServerMapping();
                }

                case DatabaseConnectionType.OleDb:
                {
                    return new OleDbMapping();
                }

                case DatabaseConnectionType.ODBC:
                {
                    return new OdbcMapping();
                }

                case DatabaseConnectionType.Oracle:
                {
                    return new OracleMapping();
                }

                case DatabaseConnectionType.MySQL:
                {
                    return new MySqlMapping();
                }

                case DatabaseConnectionType.DB2:
                {
                    return new IbmDb2Mapping();
                }

                case DatabaseConnectionType.PostgreSQL:
                {
                    return new PostgreSqlMapping();
                }

                case DatabaseConnectionType.Redis:
                {
                    return new RedisMapping();
                }

                // Unknown and any other unlisted type get UnknownMapping instead of null, so a
                // parser always receives a mapping object.
                default:
                {
                    return new UnknownMapping();
                }
            }
        }
    }
}
