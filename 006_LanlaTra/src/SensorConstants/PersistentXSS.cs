/*
 * Key strings that group read-side values (query, table, column, column index) and write-side
 * values (query, UTC time, request URL).
 */
namespace LanlaTra.SensorConstants
{
    public static class PersistentXSS
    {
        public const string ReadQueryKey = "readQuery";
        public const string ReadTaintedTableKey = "readTable";
        public const string ReadTaintedColumnKey = "readColumn";
        /// <summary>
        /// Unlike the other stored strings, this one has no read or write prefix.
        /// </summary>
        public const string ColumnIndexKey = "columnIndex";
        public const string WriteQueryKey = "writeQuery";
        public const string WriteDateTimeKey = "writeDateTimeUtc";
        public const string WriteRequestUrl = "writeRequestUrl";
    }
}
