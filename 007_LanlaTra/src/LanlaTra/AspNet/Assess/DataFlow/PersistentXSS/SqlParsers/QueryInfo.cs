/*
 * Parsed query results, where each subclass constructor fixes Type. ReadQueryInfo keeps one
 * SelectedColumn array per result position, since a position may come from several source columns.
 * WriteQueryInfo maps parameter positions to the columns they write.
 */
using System.Collections.Generic;
using LanlaTra.SqlParsers;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers
{
    public class QueryInfo
    {
        public QueryType Type { get; protected set; }
    }

    public class UnsupportedQuery : QueryInfo
    {
        public UnsupportedQuery()
        {
            Type = QueryType.Unsupported;
        }
    }

    public class ReadQueryInfo : QueryInfo
    {
        public List<SelectedColumn[]> ReadColumns { get; private set; }

        public ReadQueryInfo(List<SelectedColumn[]> readColumns)
        {
            Type = QueryType.Read;
            ReadColumns = readColumns;
        }
    }

    public class WriteQueryInfo : QueryInfo
    {
        public Dictionary<int, ModifiedColumn> UpdatedColumns { get; private set; }

        public WriteQueryInfo(Dictionary<int, ModifiedColumn> updatedColumns)
        {
            Type = QueryType.Write;
            UpdatedColumns = updatedColumns;
        }
    }
}
