/*
 * Holds process-wide state that links SQL writes carrying cross-site data to later reads of the
 * same columns. For each database key, dbCache keeps analyzed queries by SQL text and, for each
 * table, the columns a write filled with tainted parameters. Data readers are mapped weakly to the
 * read query that produced them, so an entry goes away when its reader is collected. Writers call
 * GetQueryInfo then SetTaintedData; readers call GetQueryInfo, SetQueryForDataReader and later
 * GetDataReaderTaint.
 */
using Antlr4.Runtime;
using DalteNo.Logs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using DalteNo.ts;
using LanlaTra.Sensors.Model;
using LanlaTra.SqlParsers;
using LanlaTra.SqlParsers.SqlServer;

namespace EvraRel.Assess.DataFlow.PersistentXSS
{
    /// <summary>
    /// Creation time (UTC) and request URL are set when the item is first built and reused by every
    /// later lookup of the same SQL text.
    /// </summary>
    public class QueryInfoItem
    {
        public string DbKey { get; }
        public string SqlText { get; }
        public QueryInfo Query { get; }

        public string OriginalRequestInfo { get; }

        public DateTime CreationDate { get; }

        public QueryInfoItem(string dbKey, string sqlText, QueryInfo queryInfo, string url)
        {
            DbKey = dbKey;
            SqlText = sqlText;
            Query = queryInfo;
            CreationDate = DateTime.UtcNow;
            OriginalRequestInfo = url;
        }
    }

    public static class QueryRepository
    {
        public static QueryInfoItem GetQueryInfo(string dbKey, string sqlText, IRequestContext requestContext)
        {
            // GetOrAdd creates the database entry on demand, which SetTaintedData relies on when
            // it indexes dbCache directly. The URL is null when there is no current activity.
            return dbCache.GetOrAdd(dbKey, (_) => new DBMetaData())
                   .QueryCache.GetOrAdd(sqlText, (_) => new QueryInfoItem(dbKey, sqlText, SqlServerQueryAnalyzer.AnalyzeQuery(sqlText), requestContext.Current?.Activity?.Url));
        }

        public static void SetTaintedData(QueryInfoItem query, List<int> taintedIndexes)
        {
            var writeQuery = query.Query as WriteQueryInfo;
            if (writeQuery == null)
                return;

            var dbCached = dbCache[query.DbKey];

            foreach (var columnIndex in taintedIndexes)
            {
                // Parameter positions that the analyzer did not map to an updated column are
                // skipped.
                if (writeQuery.UpdatedColumns.TryGetValue(columnIndex, out var column))
                {
                    var tableTaintedList = dbCached.TaintedColumns.GetOrAdd(column.Table, (_) => new TaintedColumnList());
                    // A column keeps the first write query that tainted it; later tainting writes
                    // do not replace it.
                    if (!tableTaintedList.Contains(column.Name))
                    {
                        tableTaintedList.Add(column.Name, query);
                    }
                }
            }
        }

        public static bool GetDataReaderTaint(object dataReader, int columnIndex, out SelectedColumn taintedColumn
            , out QueryInfoItem readQueryItem
            , out QueryInfoItem writeQueryItem)
        {
            if (dataReaderQueryMap.TryGetValue(dataReader, out var query))
            {
                if (query.Query is ReadQueryInfo readQuery)
                {
                    readQueryItem = query;
                    // Each read column may hold several candidate source columns. The first one
                    // whose table lists it as tainted wins.
                    if (readQuery.ReadColumns != null && readQuery.ReadColumns.Count > 0
                        && readQuery.ReadColumns.Count > columnIndex)
                    {
                        var columnList = readQuery.ReadColumns[columnIndex];
                        if (dbCache.TryGetValue(query.DbKey, out var dbCached))
                        {
                            var taintedTableColumns = dbCached.TaintedColumns;
                            for (var i = 0; i < columnList.Length; i++)
                            {
                                var column = columnList[i];
                                if (taintedTableColumns.ContainsKey(column.Table))
                                {
                                    if (taintedTableColumns[column.Table].TryGetTaintedColumn(column.Name, out writeQueryItem))
                                    {
                                        taintedColumn = column;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Every miss path ends here and clears all out values, including a readQueryItem set
            // above.
            taintedColumn = null;
            readQueryItem = null;
            writeQueryItem = null;
            return false;
        }    

        private static readonly ConditionalWeakTable<object, QueryInfoItem> dataReaderQueryMap
            = new ConditionalWeakTable<object, QueryInfoItem>();

        public static void SetQueryForDataReader(object dataReader, QueryInfoItem query)
        {
            // GetValue stores query only when the reader has no entry. A different existing item
            // is removed and replaced, so the reader points at the newest read query.
            var value = dataReaderQueryMap.GetValue(dataReader, (_) => query);
            if (value != query)
            {
                if (dataReaderQueryMap.Remove(dataReader))
                    dataReaderQueryMap.Add(dataReader, query);
            }
        }

        // Stores, per database, the tables and columns that have been tainted and the query in which they were tainted.
        private static readonly ConcurrentDictionary<string, DBMetaData> dbCache
            = new ConcurrentDictionary<string, DBMetaData>();
    }
}
