/*
 * Refines a database connection type reported as OleDb or ODBC into a concrete vendor, and returns
 * every other type unchanged. For OleDb it reads the "provider" keyword out of the connection
 * string. For ODBC it uses the driver name instead. In both cases the text is matched against
 * fixed vendor substrings. When no vendor is recognised, the generic OleDb or ODBC type is kept.
 */
using System;
using System.Data.Common;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppUpdate;
using NLog;

namespace LanlaTra.Product.Inventory.Database
{
    public class DatabaseTypeHelper
    {
        /// <summary>
        /// The result depends only on the arguments; no state is kept between calls. For example,
        /// ODBC with the driver "MySQL ODBC 8.0 Driver" yields MySQL, while SqlServer comes back as
        /// SqlServer whatever the other arguments are.
        /// </summary>
        public DatabaseConnectionType DetermineDatabaseType(DatabaseConnectionType dbType, string connectionString, string driverName)
        {
            switch (dbType)
            {
                // DetermineDatabaseTypeFromProvider falls back to OleDb rather than Unknown, so an
                // unrecognised provider still ends up as OleDb.
                case DatabaseConnectionType.OleDb:
                    var vendor = DetermineDatabaseTypeFromProvider(connectionString);
                    if (vendor != DatabaseConnectionType.Unknown)
                    {
                        return vendor;
                    }

                    return DatabaseConnectionType.OleDb;
                case DatabaseConnectionType.ODBC:
                    // A null driver name skips vendor matching, since IndexOf would throw on a
                    // null string.
                    if (driverName != null)
                    {
                        vendor = DetermineDatabaseTypeFromVendor(driverName);
                        if (vendor != DatabaseConnectionType.Unknown)
                        {
                            return vendor;
                        }
                    }

                    return DatabaseConnectionType.ODBC;
            }

            // Any type other than OleDb or ODBC, including Unknown, is passed through as given.
            return dbType;
        }

        private DatabaseConnectionType DetermineDatabaseTypeFromProvider(string connectionString)
        {
            var provider = GetProvider(connectionString);
            // A connection string without a provider keyword cannot be narrowed further.
            if (provider == null)
            {
                return DatabaseConnectionType.OleDb;
            }

            var vendor = DetermineDatabaseTypeFromVendor(provider);
            if (vendor != DatabaseConnectionType.Unknown)
            {
                return vendor;
            }

            return DatabaseConnectionType.OleDb;
        }

        private string GetProvider(string connectionString)
        {
            var csBuilder = new DbConnectionStringBuilder { ConnectionString = connectionString};
            // DbConnectionStringBuilder matches keys case-insensitively, so "Provider=" and
            // "PROVIDER=" are both found.
            csBuilder.TryGetValue("provider", out object value);
            return value == null ? null : value.ToString();
        }

        private DatabaseConnectionType DetermineDatabaseTypeFromVendor(string vendor)
        {
            // Checks run in a fixed order and the first match wins, so SQL Server markers take
            // priority. For example, "SQLOLEDB.1" matches "sqloledb" and gives SqlServer.
            if (vendor.IndexOf("SQL Server", StringComparison.OrdinalIgnoreCase) != -1 ||
                 vendor.IndexOf("SQLServer", StringComparison.OrdinalIgnoreCase) != -1 ||
                 vendor.IndexOf("sqloledb", StringComparison.OrdinalIgnoreCase) != -1 ||
                 vendor.IndexOf("SQLNCLI", StringComparison.OrdinalIgnoreCase) != -1 ||
                 vendor.IndexOf("MSOLEDBSQL", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return DatabaseConnectionType.SqlServer;
            }

            if (vendor.IndexOf("MySql", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return DatabaseConnectionType.MySQL;
            }

            if (vendor.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return DatabaseConnectionType.Oracle;
            }

            if (vendor.IndexOf("PgSql", StringComparison.OrdinalIgnoreCase) != -1 ||
                vendor.IndexOf("Postgres", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return DatabaseConnectionType.PostgreSQL;
            }

            // The broad "IBM" check comes last, so only strings that matched no earlier vendor
            // reach it; "IBMDADB2" gives DB2.
            if (vendor.IndexOf("DB2", StringComparison.OrdinalIgnoreCase) != -1 ||
                vendor.IndexOf("IBM", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return DatabaseConnectionType.DB2;
            }

            return DatabaseConnectionType.Unknown;
        }
    }
}
