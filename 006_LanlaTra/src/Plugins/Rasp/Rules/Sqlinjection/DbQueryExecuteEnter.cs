using LanlaTra.Sensors.Rasp.MethodEventHandlers;
using DalteNo.API;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.DataFlow;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {
    public class DbQueryExecuteEnter : IMethodEnter {
        public void Enter(ref DataFlowContext context) {
            // quick generic SQL check
            if (context.ParamArray == null || context.ParamArray.Length == 0) {
                return;
            }

            // Stays empty when there is no instance, which falls through to Unknown below.
            string className = string.Empty;

            if (context.ThisObject != null) { 
                className = context.ThisObject.GetType().Name;
            }

            DatabaseType databaseType;
            // Only the runtime type name is compared, so subclasses or types from other namespaces
            // with these names map the same way.
            switch (className) {
                case "SqlCommand":
                case "EntityCommand":
                    databaseType = DatabaseType.Sqlserver;
                    break;
                case "OracleCommand":
                    databaseType = DatabaseType.Oracle;
                    break;
                case "NpgsqlCommand":
                case "PgSqlCommand":
                    databaseType = DatabaseType.Postgres;
                    break;
                case "MySqlCommand":
                    databaseType = DatabaseType.Mysql;
                    break;
                case "OdbcCommand":
                    // odbc command is just passthrough, the actual database
                    // type depends on the underlying odbc driver
                    databaseType = DatabaseType.Unknown;
                    break;
                case "OleDbCommand":
                    // OLE DB is just passthrough, the actual database
                    // type depends on the underlying ole db driver
                    databaseType = DatabaseType.Unknown;
                    break;
                case "SqliteCommand":
                    databaseType = DatabaseType.Sqlite;
                    break;
                default:
                    // means we couldn't figure out the database type
                    databaseType = DatabaseType.Unknown;
                    break;
            }

            // The first argument is taken as the command text. It is null if that argument is not
            // a string.
            string query = context.ParamArray[0] as string;
            RaspManager.Instance.OnDatabaseQueryIssued(databaseType, query);
        }
    }
}
