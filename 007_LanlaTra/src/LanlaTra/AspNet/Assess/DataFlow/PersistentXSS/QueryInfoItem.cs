/*
 * One parsed query, shared per database key and SQL text through the repository cache;
 * CreationDate and the URL come from the request that first parsed that text, not from later runs.
 */
using System;
using LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS
{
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
            OriginalRequestInfo = url;
            CreationDate = DateTime.UtcNow;
        }
    }
}
