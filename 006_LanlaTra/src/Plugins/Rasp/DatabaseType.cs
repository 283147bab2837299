namespace LanlaTra.Plugins.Rasp
{
    /// <summary>
    /// Represents the type of database, in DataFlow parlance, something that can trigger SQLi.
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// Used when the database kind cannot be determined.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// MySql or MariaDB
        /// </summary>
        Mysql = 1,
        /// <summary>
        /// Postgres
        /// </summary>
        Postgres = 2,
        /// <summary>
        /// Oracle
        /// </summary>
        Oracle = 3,
        /// <summary>
        /// Microsoft SQL Server
        /// </summary>
        Sqlserver = 4,
        /// <summary>
        /// MongoDB
        /// </summary>
        Mongodb = 5,
        /// <summary>
        /// SQLite
        /// </summary>
        Sqlite = 6,
        DB2 = 7,
    }
}
