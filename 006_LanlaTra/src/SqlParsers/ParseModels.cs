/*
 * Result types for parsed SQL: each QueryInfo subclass fixes Type in its constructor as
 * Unsupported, Read or Write, read results hold a list of SelectedColumn arrays and write results
 * map integer keys to ModifiedColumn entries. SelectedColumn compares by name, table and schema,
 * so equal columns collapse in hashed collections, and a serializable exception type carries the
 * usual four constructors.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.SqlParsers
{
    public class ModifiedColumn
    {
        public string Name { get; set; }

        public string Table { get; set; }

        public int ParameterIndex { get; set; }
    }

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

    public class SelectedColumn
    {
        public string Name { get; set; }

        public string Table { get; set; }

        public string TableSchema { get; set; }

        public override bool Equals(object obj)
        {
            //Check for null and compare run-time types.
            var other = obj as SelectedColumn;
            if (other != null)
            {
                return Name == other.Name && Table == other.Table && TableSchema == other.TableSchema;
            }

            // Reached only when obj is null or not a SelectedColumn, so the reference comparison
            // in object.Equals returns false.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Name, Table and TableSchema must all be non-null before hashing, or the GetHashCode
            // calls on them throw.
            return CombineHashcodes(CombineHashcodes(Name.GetHashCode(), Table.GetHashCode()), TableSchema.GetHashCode());
        }

        private static int CombineHashcodes(int h1, int h2)
        {
            // Computes h1 * 33 XOR h2, wrapping on overflow in the default unchecked context; for
            // h1 = 1 and h2 = 2 that is 33 ^ 2 = 35.
            return (((h1 << 5) + h1) ^ h2);
        }
    }

    [Serializable()]
    public class StoredXSSParseException : Exception
    {
        public StoredXSSParseException() : base() { }

        public StoredXSSParseException(string message) : base(message) { }

        public StoredXSSParseException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Lets the runtime's serialization rebuild the exception from stored data.
        /// </summary>
        protected StoredXSSParseException(System.Runtime.Serialization.SerializationInfo info,
                                          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
