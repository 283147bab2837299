/*
 * Holds key names as const strings, grouping read-side keys (query, table, column, column index)
 * and write-side keys (query, UTC time, request URL).
 */
namespace LanlaTra
{
    public static class PersistentXSSConstants
    {
        public const string ReadQueryKey = "readQuery";
        public const string ReadTaintedTableKey = "readTable";
        public const string ReadTaintedColumnKey = "readColumn";
        public const string ColumnIndexKey = "columnIndex";
        public const string WriteQueryKey = "writeQuery";
        public const string WriteDateTimeKey = "writeDateTimeUtc";
        public const string WriteRequestUrl = "writeRequestUrl";
    }
}
