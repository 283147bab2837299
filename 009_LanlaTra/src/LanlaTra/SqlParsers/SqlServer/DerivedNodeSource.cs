/*
 * A source produced by a subquery, exposing its output columns.
 */
using System.Collections.Generic;

namespace LanlaTra.SqlParsers.SqlServer
{
    public class DerivedNodeSource : PtNodeSource
    {
        public List<PtCol> Cols { get; set; }
    }
}
