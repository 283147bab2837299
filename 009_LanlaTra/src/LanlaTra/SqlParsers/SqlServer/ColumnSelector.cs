/*
 * Traces each output column of a parsed select query back to the base-table columns it reads from.
 * GetColumnSourcesForSelectQuery walks the top-level columns in order and hands each column's
 * sources to AddSelectedColumnsFromNodeSource. That method recurses through nested derived sources
 * until it reaches table sources, adding each table/column pair to one set per output column. The
 * result holds one array per output column, in query order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.SqlParsers.SqlServer
{
    public static class ColumnSelector
    {
        public static List<SelectedColumn[]> GetColumnSourcesForSelectQuery(DerivedNodeSource parsedColumns)
        {
            List<SelectedColumn[]> results = new List<SelectedColumn[]>();
            foreach (PtCol col in parsedColumns.Cols)
            {
                HashSet<SelectedColumn> selectedColumns = new HashSet<SelectedColumn>();
                foreach (KeyValuePair<string, PtNodeSource> kv in col.Sources)
                {
                    AddSelectedColumnsFromNodeSource(kv.Key, kv.Value, selectedColumns);
                }

                // Order within each array is the set's enumeration order, which is not guaranteed
                // to follow the order in which sources were met.
                SelectedColumn[] selectedColumnsArray = new SelectedColumn[selectedColumns.Count];
                selectedColumns.CopyTo(selectedColumnsArray);
                results.Add(selectedColumnsArray);
            }
            return results;
        }
        private static void AddSelectedColumnsFromNodeSource(string selectedColName, PtNodeSource nodeSource, HashSet<SelectedColumn> list)
        {
            if (nodeSource is TableNodeSource tns)
            {
                SelectedColumn sc = new SelectedColumn
                {
                    Name = selectedColName,
                    Table = tns.TableName,
                    TableSchema = tns.TableSchema
                };

                if (!list.Contains(sc))
                {
                    list.Add(sc);
                }
            }
            else if (nodeSource is DerivedNodeSource dns)
            {
                // Inside a derived source, the incoming name refers to one of its output columns
                // by alias, so the trace continues from that column's own sources. A name with no
                // matching alias adds nothing, and with duplicate aliases only the first is
                // followed.
                PtCol nestedCol = dns.Cols.Find(c => c.Alias == selectedColName);
                if (nestedCol != null)
                {
                    foreach (KeyValuePair<string, PtNodeSource> nestedKV in nestedCol.Sources)
                    {
                        AddSelectedColumnsFromNodeSource(nestedKV.Key, nestedKV.Value, list);
                    }
                }
            }
        }
    }
}
