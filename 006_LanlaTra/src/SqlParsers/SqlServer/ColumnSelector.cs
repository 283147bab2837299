/*
 * Resolves each output column of a parsed SELECT back to the base-table columns it reads from. For
 * every top-level PtCol, GetHelper walks its Sources map. A table source yields a SelectedColumn.
 * A derived source is followed by finding the inner column whose Alias equals the source key and
 * recursing until table sources are reached. The result has one array per output column, in
 * projection order.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers;

namespace LanlaTra.SqlParsers.SqlServer
{
    public static class ColumnSelector
    {
        /// <summary>
        /// Returns one array per entry in parsedColumns.Cols. A column whose sources resolve to no
        /// table gets an empty array rather than being dropped, so array positions stay aligned
        /// with the projection.
        /// </summary>
        public static List<SelectedColumn[]> GetColumnSourcesForSelectQuery(DerivedNodeSource parsedColumns)
        {
            List<SelectedColumn[]> selectedColumns = new List<SelectedColumn[]>();

            foreach (PtCol col in parsedColumns.Cols)
            {
                //We are doing this to remove duplicates(from col projection at runtime)
                HashSet<SelectedColumn> sColumns = new HashSet<SelectedColumn>();
                foreach (KeyValuePair<string, PtNodeSource> kvp in col.Sources)
                {
                    GetHelper(kvp.Key, kvp.Value, sColumns);
                }

                // Duplicates were already dropped by the HashSet, according to SelectedColumn's
                // own equality, before the set is copied into a fixed array.
                SelectedColumn[] sColumnsArr = new SelectedColumn[sColumns.Count];
                sColumns.CopyTo(sColumnsArr);
                selectedColumns.Add(sColumnsArr);
            }
            return selectedColumns;
        }

        /// <summary>
        /// Adds nothing when the source is neither a table nor a derived query, or when the derived
        /// query has no column with the given alias.
        /// </summary>
        private static void GetHelper(string colName, PtNodeSource ns, HashSet<SelectedColumn> cols)
        {
            if (ns is TableNodeSource tns)
            {
                SelectedColumn selectedColumn = new SelectedColumn { Name = colName, Table = tns.TableName, TableSchema = tns.TableSchema };
                if (!cols.Contains(selectedColumn))
                {
                    cols.Add(selectedColumn);
                }
            }

            if (ns is DerivedNodeSource dns)
            {
                // For example, an outer key "Name" pointing at derived table d finds d's column
                // aliased Name, then follows that column's sources, say Users.FirstName, down to a
                // TableNodeSource.
                PtCol derivedCol = dns.Cols.Find(c => c.Alias == colName);

                if (derivedCol != null)
                {
                    foreach (KeyValuePair<string, PtNodeSource> cs in derivedCol.Sources)
                    {
                        GetHelper(cs.Key, cs.Value, cols);
                    }
                }
            }
        }
    }
}
