/*
 * Kinds of database connection, with None and Unknown ahead of the concrete providers.
 */
namespace DalteNo.TeamServerMessages.AppUpdate
{
    public enum DatabaseConnectionType
    {
        None,
        Unknown,
        DotNetSql,
        OleDb,
        ODBC,
        MsOracleClient
    }
}
