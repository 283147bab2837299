using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DalteNo.Logs;
using LanlaTra.Sensors.Model;
using LanlaTra.SqlParsers;
using LanlaTra.SqlParsers.SqlServer;
using NLog;

namespace EvraRel.DataFlow.PersistentXSS
{
    /// <summary>
    /// Process-wide state shared by all requests: per-database query caches and tainted columns,
    /// plus reader-to-query links.
    /// </summary>
    public static class QueryRepository
    {
        /// <summary>
        /// Ensures the query is loaded, and returns the QueryInfoItem
        /// </summary>
        /// <param name="dbKey"></param>
        /// <param name="sqlText"></param>
        /// <param name="requestContext"></param>
        /// <returns></returns>
        public static QueryInfoItem GetQueryInfo(string dbKey, string sqlText, IRequestContext requestContext)
        {
            // Parsing and URL capture happen only on the first call for a given text; later calls
            // from other requests reuse that item and its URL.
            var queryInfo = QueryRepository.dbs.GetOrAdd(dbKey, _ => new DBMetaData()).QueryCache.GetOrAdd(sqlText, _ => new QueryInfoItem(dbKey, sqlText, SqlServerQueryAnalyzer.AnalyzeQuery(sqlText), requestContext.Current?.Activity?.Url));
            return queryInfo;
        }

        /// <summary>
        /// Weak keys let readers be collected without explicit removal; the linked item does not
        /// keep its reader alive.
        /// </summary>
        private static ConditionalWeakTable<object, QueryInfoItem> dataReaderKeyAssociation = new ConditionalWeakTable<object, QueryInfoItem>();
        private static ConcurrentDictionary<string, DBMetaData> dbs = new ConcurrentDictionary<string, DBMetaData>();

        /// <summary>
        /// Set Tainted Data.  Adds an entry to the tainted columns(by table) lookup for each tainted parameter.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="taintedIndexes"></param>
        public static void SetTaintedData(QueryInfoItem query, List<int> taintedIndexes)
        {
            // for each tainted column, set the taints
            WriteQueryInfo writeQueryInfo = query.Query as WriteQueryInfo;
            if (writeQueryInfo != null)
            {
                // The indexer throws if the key is missing; GetQueryInfo always adds the database
                // first, so items from it are safe here.
                var dbMetaData = dbs[query.DbKey];
                foreach (int i in taintedIndexes)
                {
                    ModifiedColumn column;
                    // Indexes with no mapped updated column are silently ignored.
                    if (writeQueryInfo.UpdatedColumns.TryGetValue(i, out column))
                    {
                        var taintedColumns = dbMetaData.TaintedColumns.GetOrAdd(column.Table, _ => new TaintedColumnList());
                        // The first write query to taint a column stays recorded; later tainted
                        // writes do not replace it.
                        if (!taintedColumns.Contains(column.Name))
                        {
                            taintedColumns.Add(column.Name, query);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// True if datareader was from a select query
        /// Gets column information that satisifies the read valuem
        /// Gets currentData writequery information
        /// </summary>
        /// <param name="dataReader"></param>
        /// <param name="columnIndex"></param>
        /// <param name="taintedColumn"></param>
        /// <param name="readQueryItem"></param>
        /// <param name="writeQueryItem"></param>
        /// <returns></returns>
        public static bool GetDataReaderTaint(object dataReader, int columnIndex, out SelectedColumn taintedColumn, out QueryInfoItem readQueryItem, out QueryInfoItem writeQueryItem)
        {
            QueryInfoItem queryInfoItem;
            if (dataReaderKeyAssociation.TryGetValue(dataReader, out queryInfoItem))
            {
                //we only care if the select query has previously modified data
                if (queryInfoItem.Query is ReadQueryInfo selectQuery)
                {
                    readQueryItem = queryInfoItem;
                    // Out-of-range indexes return false rather than throwing; a negative index is
                    // not guarded.
                    if (selectQuery.ReadColumns != null && selectQuery.ReadColumns.Count != 0 && selectQuery.ReadColumns.Count > columnIndex)
                    {
                        //get collection of columns that could have provided the read value
                        var cols = selectQuery.ReadColumns[columnIndex];
                        DBMetaData db;
                        if (QueryRepository.dbs.TryGetValue(queryInfoItem.DbKey, out db))
                        {
                            //for each read column, determine if it has been previously modified
                            ConcurrentDictionary<string, TaintedColumnList> taintedColumns = db.TaintedColumns;
                            // A read column can come from several source columns; the first
                            // tainted one in array order wins.
                            for (var i = 0; i < cols.Length; i++)
                            {
                                SelectedColumn col = cols[i];
                                if (taintedColumns.ContainsKey(col.Table))
                                {
                                    if (taintedColumns[col.Table].TryGetTaintedColumn(col.Name, out writeQueryItem))
                                    {
                                        //return the first tainted
                                        taintedColumn = col;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Out parameters are all null whenever the result is false.
            taintedColumn = null;
            readQueryItem = null;
            writeQueryItem = null;
            return false;
        }

        /// <summary>
        /// Associates a datareader with its select query
        /// </summary>
        ///  <param name="dataReader"></param>
        /// <param name="query"></param>
        public static void SetQueryForDataReader(object dataReader, QueryInfoItem query)
        {
            // GetValue adds the query only when the reader has no entry yet; a different existing
            // entry is replaced by remove then add.
            QueryInfoItem newInfoItem = dataReaderKeyAssociation.GetValue(dataReader, _ => query);
            if (newInfoItem != query)
            {
                // If another thread removed the entry in between, nothing is added and the reader
                // stays unlinked.
                if (dataReaderKeyAssociation.Remove(dataReader))
                {
                    dataReaderKeyAssociation.Add(dataReader, query);
                }
            }
        }

        /// <summary>
        /// Gets the select query associated with a datareader
        /// </summary>
        ///  <param name="dataReader"></param>
        public static QueryInfoItem GetQueryForDataReader(object dataReader)
        {
            QueryInfoItem item;
            dataReaderKeyAssociation.TryGetValue(dataReader, out item);
            return item;
        }
    }
}
