/*
 * Lineage model for parsed queries: a source is either a base table, identified by name and
 * schema, or a derived query whose columns map each feeding column name to the source it comes
 * from. Alias is the name the enclosing query uses for a column or source.
 */
using System.Collections.Generic;

namespace LanlaTra.SqlParsers.SqlServer
{
    public class PtCol
    {
        public string Alias { get; set; }
        public Dictionary<string, PtNodeSource> Sources { get; set; }
    }

    public abstract class PtNodeSource
    {
        public string Alias { get; set; }
    }

    public class DerivedNodeSource : PtNodeSource
    {
        public List<PtCol> Cols { get; set; }
    }

    public class TableNodeSource : PtNodeSource
    {
        public string TableName { get; set; }
        public string TableSchema { get; set; }
    }
}
