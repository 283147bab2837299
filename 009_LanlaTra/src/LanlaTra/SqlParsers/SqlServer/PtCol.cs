/*
 * One output column: its alias, plus each source column name mapped to the source it comes from.
 */
using System.Collections.Generic;

namespace LanlaTra.SqlParsers.SqlServer
{
    public class PtCol
    {
        public string Alias { get; set; }
        public Dictionary<string, PtNodeSource> Sources { get; set; }
    }
}
