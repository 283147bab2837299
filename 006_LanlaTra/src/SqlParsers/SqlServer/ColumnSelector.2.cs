/*
 * Resolves each output column of a parsed SELECT tree to the base table columns it reads,
 * following nested derived sources recursively. GetColumnSourcesForSelectQuery gives one array per
 * output column, in the order of Cols, and GetHelper does the descent, adding into one HashSet
 * shared by all sources of that column.
 */
using System.Collections.Generic;

namespace LanlaTra.SqlParsers.SqlServer
{
    public static class ColumnSelector
    {
        public static List<SelectedColumn[]> GetColumnSourcesForSelectQuery(DerivedNodeSource parsedColumns)
        {
            List<SelectedColumn[]> result = new List<SelectedColumn[]>();

            foreach (PtCol column in parsedColumns.Cols)
            {
                HashSet<SelectedColumn> cols = new HashSet<SelectedColumn>();
                foreach (var col in column.Sources)
                {
                    GetHelper(col.Key, col.Value, cols);
                }

                SelectedColumn[] arr = new SelectedColumn[cols.Count];
                cols.CopyTo(arr);
                result.Add(arr);
            }

            return result;
        }

        /// <summary>
        /// A name that reaches a TableNodeSource becomes a SelectedColumn. A derived source is
        /// followed through its column whose Alias equals the name. Null sources and names with no
        /// matching alias add nothing, so an array can be empty.
        /// </summary>
        private static void GetHelper(string colName, PtNodeSource ns, HashSet<SelectedColumn> cols)
        {
            // known source
            TableNodeSource tNode = ns as TableNodeSource;
            if (tNode != null)
            {
                SelectedColumn selectedColumn = new SelectedColumn() { Name = colName, Table = tNode.TableName, TableSchema = tNode.TableSchema };
                if (!cols.Contains(selectedColumn))
                {
                    cols.Add(selectedColumn);
                }
                return;
            }

            // derived source - lots of recursion
            DerivedNodeSource dNode = ns as DerivedNodeSource;
            if (dNode != null)
            {
                // E.g. SELECT x.a FROM (SELECT t.a FROM t) x: the name "a" on source x finds x's
                // column "a", whose source is table t, giving SelectedColumn a on t.
                PtCol col = dNode.Cols.Find(c => c.Alias == colName);
                if (col != null)
                {
                    foreach (var source in col.Sources)
                    {
                        GetHelper(source.Key, source.Value, cols);
                    }
                }
            }
        }
    }
}
