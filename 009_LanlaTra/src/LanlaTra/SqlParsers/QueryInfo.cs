using System.Collections.Generic;

namespace LanlaTra.SqlParsers
{
    /// <summary>
    /// Base type for parsed query results; check Type to choose ReadQueryInfo, WriteQueryInfo or
    /// UnsupportedQuery.
    /// </summary>
    public class QueryInfo
    {
        private QueryType _type;

        /// <summary>
        /// Query Info:
        /// Identifies a SQL query's type (Unsupported / Read / Write)
        /// </summary>
        public QueryType Type 
        { 
            get { return _type; }
            // Protected setter: only subclasses set the type, each once in its constructor.
            protected set { _type = value; }
        }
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
        /// <summary>
        /// Each array holds one group of selected columns; the list is stored as passed, not
        /// copied.
        /// </summary>
        private List<SelectedColumn[]> _readColumns;

        /// <summary>
        /// Query were the columns specify what the SQL query will SELECT
        /// We are interested in the column (name) and table (name) the column belongs to
        /// </summary>
        public List<SelectedColumn[]> ReadColumns
        {
            get { return _readColumns; }
            private set { _readColumns = value; }
        }

        /// <summary>
        /// Builds a ReadQueryInfo object to store the selected columns
        /// </summary>
        public ReadQueryInfo(List<SelectedColumn[]> readColumns)
        {
            this.Type = QueryType.Read;
            this.ReadColumns = readColumns;
        }
    }

    public class WriteQueryInfo : QueryInfo
    {
        Dictionary<int, ModifiedColumn> _updatedColumns;

        /// <summary>
        /// Query were the columns specify what job the query will do
        /// We are interested that columns that we are updating usually preceded by SET
        /// A dictionary to store the name of each column i.e. select name, price from products, has entries 0:name 1:price
        /// Stores the index of parameters representing the values corresponding to each column in the collection index
        /// </summary>
        public Dictionary<int, ModifiedColumn> UpdatedColumns
        {
            get { return _updatedColumns; }
            private set { _updatedColumns = value; }
        }

        /// <summary>
        /// Builds a WriteQueryInfo object to store the updated columns 
        /// parameters in the query example = @Description
        /// </summary>
        public WriteQueryInfo(Dictionary<int, ModifiedColumn> updatedColumns)
        {
            this.Type = QueryType.Write;
            this.UpdatedColumns = updatedColumns;
        }
    }
}
