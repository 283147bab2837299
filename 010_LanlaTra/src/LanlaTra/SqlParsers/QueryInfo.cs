using System.Collections.Generic;

namespace LanlaTra.SqlParsers
{
    /// <summary>
    /// Type is set only by subclasses, so a plain QueryInfo keeps the enum's default value.
    /// </summary>
    public class QueryInfo
    {
        /// <summary>
        /// The query type
        /// </summary>
        public QueryType Type { get; protected set; }

        public QueryInfo() { }
    }

    public class UnsupportedQuery : QueryInfo
    {
        public UnsupportedQuery()
        {
            Type = QueryType.Unsupported;
        }
    }

    /// <summary>
    /// Query information specific to read type queries
    /// </summary>
    public class ReadQueryInfo : QueryInfo
    {
        /// <summary>
        /// An array of columns selected in the query
        /// </summary>
        public List<SelectedColumn[]> ReadColumns { get; private set; }

        /// <summary>
        /// The list is stored as given, not copied, so caller changes stay visible.
        /// </summary>
        public ReadQueryInfo(List<SelectedColumn[]> readColumns)
        {
            Type = QueryType.Read;
            ReadColumns = readColumns;
        }
    }

    /// <summary>
    /// Query information specific to write type queries
    /// </summary>
    public class WriteQueryInfo : QueryInfo
    {
        /// <summary>
        /// The list of columns that are
        /// targeted for manipulation
        /// (UPDATE, DELETE, INSERT)
        /// </summary>
        public Dictionary<int, ModifiedColumn> UpdatedColumns { get; private set; }

        /// <summary>
        /// The dictionary is stored as given; its keys are ints chosen by the caller.
        /// </summary>
        public WriteQueryInfo(Dictionary<int, ModifiedColumn> updatedColumns)
        {
            Type = QueryType.Write;
            UpdatedColumns = updatedColumns;
        }
    }
}
