/*
 * Tree built by the SELECT parser: a DerivedNodeSource lists output columns, and each PtCol maps a
 * source column name to the table or derived source supplying it.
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
