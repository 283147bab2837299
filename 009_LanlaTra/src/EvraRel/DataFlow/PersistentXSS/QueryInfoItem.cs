/*
 * Holds one analyzed SQL statement: the database key and text it is cached under, its parsed
 * QueryInfo, the request URL given at creation, and the UTC time it was built.
 */
using System;
using LanlaTra.SqlParsers;

namespace EvraRel.DataFlow.PersistentXSS
{
    public class QueryInfoItem
    {
        public string DbKey { get; private set; }
        public string SqlText { get; private set; }
        public QueryInfo Query { get; private set; }
        public string OriginalRequestInfo { get; private set; }
        public DateTime CreationDate { get; private set; }

        public QueryInfoItem(string dbKey, string sqlText, QueryInfo queryInfo, string url)
        {
            DbKey = dbKey;
            SqlText = sqlText;
            Query = queryInfo;
            // Set once in the constructor, so a cached item keeps the time it was first created.
            CreationDate = DateTime.UtcNow;
            OriginalRequestInfo = url;
        }
    }
}
