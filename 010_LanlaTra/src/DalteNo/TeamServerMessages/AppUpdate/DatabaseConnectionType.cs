namespace DalteNo.TeamServerMessages.AppUpdate
{
    /// <summary>
    /// This enum currently represents a subset of Telrario.TeamServer.Enums.DatabaseConnectionType, on which it's based.
    /// </summary>
    public enum DatabaseConnectionType
    {
        /// <summary>
        /// Values are fixed numbers; keep them when adding new types.
        /// </summary>
        Unknown = 0,
        SqlServer = 1,
        OleDb = 2,
        ODBC = 3,
        Oracle = 4,
        MySQL = 5,
        DB2 = 6,
        PostgreSQL = 7,
        Redis = 8
    }
}
