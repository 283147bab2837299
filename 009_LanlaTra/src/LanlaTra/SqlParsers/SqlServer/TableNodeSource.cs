/*
 * A base-table source, where column tracing ends, identified by table name and schema.
 */
namespace LanlaTra.SqlParsers.SqlServer
{
    public class TableNodeSource : PtNodeSource
    {
        public string TableName { get; set; }
        public string TableSchema { get; set; }
    }
}
