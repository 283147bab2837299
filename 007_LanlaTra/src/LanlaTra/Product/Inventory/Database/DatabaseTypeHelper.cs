using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.Product.Inventory.Database
{
    /// <summary>
    /// Class that help with determining what type of database connection is being used
    /// </summary>
    public class DatabaseTypeHelper
    {
        /// <summary>
        /// Determines the type of database that is being used
        /// </summary>
        /// <param name="dbType"></param>
        /// <param name="connectionString"></param>
        /// <param name="driverName"></param>
        /// <returns></returns>
        public DatabaseConnectionType DetermineDatabaseType(DatabaseConnectionType dbType, string connectionString, string driverName)
        {
            // OleDb and ODBC connections are refined to a vendor type when the provider or driver
            // names one; every other type is returned unchanged.
            switch (dbType)
            {
                case DatabaseConnectionType.OleDb:
                {
                    return DetermineDatabaseTypeFromProvider(connectionString);
                }

                case DatabaseConnectionType.ODBC:
                {
                    // A null driver name would throw in the vendor lookup, so the ODBC type is
                    // kept as is.
                    if (driverName == null)
                    {
                        return dbType;
                    }

                    var dbTypeFromDriver = DetermineDatabaseTypeFromVendor(driverName);
                    // An unrecognised driver falls back to ODBC rather than Unknown, so the caller
                    // still gets a usable mapping.
                    return dbTypeFromDriver != DatabaseConnectionType.Unknown
                        ? dbTypeFromDriver
                        : DatabaseConnectionType.ODBC;
                }

                default:
                {
                    return dbType;
                }
            }
        }

        /// <summary>
        /// Determines the type of database from an OleDb connection assuming it is using the 
        /// OleDb provider and no a custom one
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private DatabaseConnectionType DetermineDatabaseTypeFromProvider(string connectionString)
        {
            // DbConnectionStringBuilder throws on a malformed connection string, and that
            // exception is not caught here.
            var provider = GetProvider(connectionString);

            if (provider == null)
            {
                return DatabaseConnectionType.OleDb;
            }

            var dbTypeFromVendor = DetermineDatabaseTypeFromVendor(provider);

            // An unrecognised provider falls back to OleDb so the generic OleDb mapping is still
            // used.
            return dbTypeFromVendor != DatabaseConnectionType.Unknown 
                ? dbTypeFromVendor 
                : DatabaseConnectionType.OleDb;
        }

        /// <summary>
        /// Returns the provider from a connection string
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private string GetProvider(string connectionString)
        {
            var stringBuilder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            // The builder's indexer throws for a missing key rather than returning null, so a
            // string with no Provider raises an exception instead of reaching the null check.
            return stringBuilder["provider"]?.ToString();
        }

        /// <summary>
        /// Determines the type of database being used by examining the provider string
        /// </summary>
        /// <param name="vendor"></param>
        /// <returns></returns>
        private DatabaseConnectionType DetermineDatabaseTypeFromVendor(string vendor)
        {
            // Determine database type
            if (vendor.IndexOf("SQL Server", System.StringComparison.OrdinalIgnoreCase) != -1
                || vendor.IndexOf("SQLServer", System.StringComparison.OrdinalIgnoreCase) != -1
                || vendor.IndexOf("MSOLEDBSQL", System.StringComparison.OrdinalIgnoreCase) != -1
                || vendor.IndexOf("sqloledb", System.StringComparison.OrdinalIgnoreCase) != -1
                || vendor.IndexOf("SQLNCLI", System.StringComparison.OrdinalIgnoreCase) != -1
               )
            {
                // Checks run in order and the first match wins, so a vendor string naming both SQL
                // Server and Oracle reports SqlServer. Matching is by substring and ignores case.
                return DatabaseConnectionType.SqlServer;
            }

            if (vendor.IndexOf("MySql", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                return DatabaseConnectionType.MySQL;
            }

            if (vendor.IndexOf("Oracle", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                return DatabaseConnectionType.Oracle;
            }

            if (vendor.IndexOf("PgSql", System.StringComparison.OrdinalIgnoreCase) != -1
                || vendor.IndexOf("Postgres", System.StringComparison.OrdinalIgnoreCase) != -1
                )
            {
                return DatabaseConnectionType.PostgreSQL;
            }

            // "IBM" matches any IBM provider name, not only DB2 ones, and is checked last so the
            // earlier vendors take priority.
            if (vendor.IndexOf("DB2", System.StringComparison.OrdinalIgnoreCase) != -1
                || vendor.IndexOf("IBM", System.StringComparison.OrdinalIgnoreCase) != -1
                )
            {
                return DatabaseConnectionType.DB2;
            }

            return DatabaseConnectionType.Unknown;
        }
    }
}
