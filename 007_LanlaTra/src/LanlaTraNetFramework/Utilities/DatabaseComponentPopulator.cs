/*
 * Builds the inventory entry for a database connection by picking a parser for the connection
 * type, then flattening the parsed record into vendor, port and URL. SQL Server and Oracle strings
 * go through the framework's connection-string builders. ODBC and OLE DB strings reuse the generic
 * parser but take vendor and scheme from the driver or provider. Any other type relies on the
 * generic parser alone.
 */
using System;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.Product.Inventory;

namespace LanlaTraNetFramework.Utilities
{
    public class DatabaseComponentPopulator : IDatabaseComponentPopulator
    {
        public ApplicationInventoryComponent PopulateDatabaseComponent(DatabaseConnectionType dbType, string connectionString)
        {
            DatabaseComponentInfo dbInfo;

            switch (dbType)
            {
                case DatabaseConnectionType.SqlServer:
                    dbInfo = PopulateSqlClientDatabaseComponent(connectionString);
                    break;

                case DatabaseConnectionType.Oracle:
                    dbInfo = PopulateOracleClientDatabaseComponent(connectionString);
                    break;

                case DatabaseConnectionType.ODBC:
                    dbInfo = PopulateOdbcDatabaseComponent(connectionString);
                    break;

                case DatabaseConnectionType.OleDb:
                    dbInfo = PopulateOledbDatabaseComponent(connectionString);
                    break;

                // If we don't have explicit support, we can extract information from the string itself
                default:
                    // Types such as MySQL or DB2 take both their vendor and their ado: scheme from
                    // the generic parser.
                    dbInfo = DbConnectionStringUtil.ParseGenericDbComponent(connectionString, dbType);
                    break;
            }

            // Type is always "db"; a null port renders as an empty string, because a Nullable
            // without a value returns "" from ToString.
            return new ApplicationInventoryComponent
            {
                Vendor = dbInfo.Vendor,
                Type = "db",
                RemotePort = dbInfo.RemotePort.ToString(),
                Url = CoalesceUrlParts(dbInfo)
            };
        }

        public DatabaseComponentInfo PopulateSqlClientDatabaseComponent(string connectionString)
        {
            // Only DataSource, InitialCatalog and UserID are read and no port is set, so SQL
            // Server URLs never carry a port.
            var csb = new SqlConnectionStringBuilder(connectionString);

            return new DatabaseComponentInfo(
                "SqlServer",
                csb.DataSource,
                null,
                csb.InitialCatalog,
                csb.UserID,
                "ado:sql"
            );
        }

        public DatabaseComponentInfo PopulateOracleClientDatabaseComponent(string connectionString)
        {
            var csb = new OracleConnectionStringBuilder(connectionString);

            // Oracle supplies no database name, so its URL holds only the host and the user.
            return new DatabaseComponentInfo(
                "Oracle",
                csb.DataSource,
                null,
                null,
                csb.UserID,
                "ado:oracle"
            );
        }

        public DatabaseComponentInfo PopulateOdbcDatabaseComponent(string connectionString)
        {
            var csb = new OdbcConnectionStringBuilder(connectionString);

            var vendor = string.IsNullOrEmpty(csb.Driver)
                ? "System.Data.Odbc"
                : $"System.Data.Odbc({csb.Driver})";

            // The with-expression keeps host, port, database and user from the generic parse and
            // replaces only vendor and scheme; for example, Driver=MyDriver gives vendor
            // System.Data.Odbc(MyDriver) and scheme odbc:mydriver.
            return DbConnectionStringUtil
                .ParseGenericDbComponent(connectionString, DatabaseConnectionType.ODBC) with
            {
                Vendor = vendor,
                UrlScheme = $"odbc:{csb.Driver.ToLowerInvariant()}"
            };
        }

        public DatabaseComponentInfo PopulateOledbDatabaseComponent(string connectionString)
        {
            var csb = new OleDbConnectionStringBuilder(connectionString);

            var vendor = string.IsNullOrEmpty(csb.Provider)
                ? "System.Data.OleDb"
                : $"System.Data.OleDb({csb.Provider})";

            // Same pattern as ODBC, keyed on the OLE DB Provider instead of the driver.
            return DbConnectionStringUtil
                .ParseGenericDbComponent(connectionString, DatabaseConnectionType.OleDb) with
            {
                Vendor = vendor,
                UrlScheme = $"oledb:{csb.Provider.ToLowerInvariant()}"
            };
        }

        private string CoalesceUrlParts(DatabaseComponentInfo dbInfo)
        {
            var retVal = $"{dbInfo.UrlScheme}://{dbInfo.RemoteHost?.Replace("\\", "/")}";
            
            if (dbInfo.RemotePort.HasValue)
            {
                retVal += ":" + dbInfo.RemotePort.Value.ToString();
            }

            if (!string.IsNullOrEmpty(dbInfo.DatabaseName))
            {
                retVal += "/" + dbInfo.DatabaseName;
            }

            if (!string.IsNullOrEmpty(dbInfo.UserName))
            {
                retVal += "/" + dbInfo.UserName;
            }

            return retVal;
        }
    }
}
