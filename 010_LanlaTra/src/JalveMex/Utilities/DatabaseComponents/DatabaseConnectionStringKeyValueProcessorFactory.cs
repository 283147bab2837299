/*
 * Maps a database type to the processor that knows which connection-string keys and parsing
 * functions to use for it. Each call builds a fresh processor, and DatabaseComponentPopulator
 * calls Create once per connection string.
 */
using DalteNo.TeamServerMessages.AppUpdate;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <summary>
    /// Connection string key value processor factory
    /// </summary>
    public class DatabaseConnectionStringKeyValueProcessorFactory : IDatabaseConnectionStringKeyValueProcessorFactory
    {
        /// <inheritdoc />
        public IConnectionStringKeyValueProcessor Create(DatabaseConnectionType dbType)
        {
            IConnectionStringKeyValueProcessor processor;
            switch (dbType)
            {
                case DatabaseConnectionType.SqlServer:
                    processor = new SqlServerConnectionStringKeyValueProcessor();
                    break;
                case DatabaseConnectionType.MySQL:
                    processor = new MySqlConnectionStringKeyValueProcessor();
                    break;
                case DatabaseConnectionType.Oracle:
                    processor = new OracleConnectionStringKeyValueProcessor();
                    break;
                case DatabaseConnectionType.DB2:
                    processor = new IbmDb2ConnectionStringKeyValueProcessor();
                    break;
                case DatabaseConnectionType.OleDb:
                    processor = new OleDbConnectionStringKeyValueProcessor();
                    break;
                case DatabaseConnectionType.ODBC:
                    processor = new OdbcConnectionStringKeyValueProcessor();
                    break;
                case DatabaseConnectionType.PostgreSQL:
                    processor = new PostgresqlConnectionStringKeyValueProcessor();
                    break;
                // Any other value falls back to the Unknown processor. It reads the same keys as
                // the SQL Server processor and splits "host,port\instance" the same way, but
                // reports vendor "Unknown" and scheme "ado".
                default:
                    processor = new UnknownConnectionStringKeyValueProcessor();
                    break;
            }
            return processor;
        }
    }
}
