/*
 * Classifies SQL text as a read or write query and extracts its column information from an ANTLR
 * T-SQL parse. The text is lexed and parsed once with custom error listeners. Read analysis or
 * write analysis is then tried first depending on whether the text begins with "select", and the
 * other is used as a fallback. Any exception during analysis is logged, and the call then returns
 * an UnsupportedQuery, so callers never receive null.
 */
using Antlr4.Runtime;
using Telrario.Antlr.Grammars.SqlServer;
using DalteNo.Logs;
using LanlaTra.Antlr;
using System;
using System.Linq;

namespace LanlaTra.SqlParsers.SqlServer
{
    public static class SqlServerQueryAnalyzer
    {
        public static QueryInfo AnalyzeQuery(string sqlText)
        {
            AntlrInputStream inputStream = new AntlrInputStream(sqlText);
            SqlServerLexer sqlLexer = new SqlServerLexer(inputStream);
            sqlLexer.RemoveErrorListeners();
            sqlLexer.AddErrorListener(new AntlerErrorListener<int>("SqlServerQueryAnalyzer"));
            SqlServerParser sqlParser = new SqlServerParser(new CommonTokenStream(sqlLexer));
            // Added error listener to find parser errors
            sqlParser.RemoveErrorListeners();
            sqlParser.AddErrorListener(new AntlerErrorListener<IToken>("SqlServerQueryAnalyzer"));
            SqlServerParser.Tsql_fileContext tree = sqlParser.tsql_file();
            QueryInfo queryInfo = null;

            // Parse based off of our sql string instead of performing both types of parsing.
            bool parseAsReadQuery = sqlText.StartsWith("select", StringComparison.InvariantCultureIgnoreCase);
            try
            {
                if (parseAsReadQuery)
                {
                    // The fallback runs only when the first analysis returns null. An exception
                    // from the first analysis skips the fallback and goes to the catch blocks.
                    queryInfo = GetReadQuery(tree) ?? (QueryInfo)GetWriteQuery(tree);
                }
                else
                {
                    queryInfo = GetWriteQuery(tree) ?? (QueryInfo)GetReadQuery(tree);
                }
            }
            catch (StoredXSSParseException exc)
            {
                // The query text is logged only at debug level or above; otherwise only the
                // exception is written.
                if (Logging.LogLevel >= Common.LogLevel.debug)
                {
                    Logging.LogWarning("AnalyzeQuery: StoredXSS parsing exception.  Query: {0}, Exception: {1}", sqlText, exc);
                }
                else
                {
                    Logging.LogWarning("AnalyzeQuery: StoredXSS parsing exception: {0}", exc);
                }
            }
            catch (Exception exc)
            {
                if (Logging.LogLevel >= Common.LogLevel.debug)
                {
                    Logging.LogWarning("AnalyzeQuery: Unhandled Exception.  Query: {0}, Exception: {1}", sqlText, exc);
                }
                else
                {
                    Logging.LogWarning("AnalyzeQuery: Unhandled Exception: {0}", exc);
                }
            }

            // Both a null analysis result and a caught exception end here as UnsupportedQuery.
            return queryInfo ?? new UnsupportedQuery();
        }

        /// <summary>
        /// Requires exactly one recorded SELECT. A batch with none or with several distinct SELECTs
        /// returns null. Because statements are keyed by text, two identical SELECTs count as one.
        /// </summary>
        private static ReadQueryInfo GetReadQuery(SqlServerParser.Tsql_fileContext tree)
        {
            PtNodeCreatorVisitor v = new PtNodeCreatorVisitor();
            System.Collections.Generic.Dictionary<string, PtNodeSource> queryData;
            try
            {
                queryData = v.VisitTree(tree);
            }
            catch (Exception exc)
            {
                throw new StoredXSSParseException("ReadQuery: Error parsing parse tree", exc);
            }

            if (queryData.Count == 0 || queryData.Count > 1)
            {
                return null;
            }

            // A source that is not a DerivedNodeSource falls through to the null return.
            DerivedNodeSource topNode = queryData.Values.FirstOrDefault() as DerivedNodeSource;

            if (topNode != null)
            {
                try
                {
                    System.Collections.Generic.List<SelectedColumn[]> selectCols = ColumnSelector.GetColumnSourcesForSelectQuery(topNode);
                    // An empty column list, for example from a select list the parser could not
                    // classify, is treated as not a read query.
                    if (selectCols == null || selectCols.Count == 0)
                    {
                        return null;
                    }

                    return new ReadQueryInfo(selectCols);
                }
                catch (Exception exc)
                {
                    throw new StoredXSSParseException("ReadQuery: Error selecting columns from node", exc);
                }
            }

            return null;
        }

        /// <summary>
        /// Succeeds only when the visitor reports exactly one modified table, and returns that
        /// table's columns indexed by parameter position. Zero tables or several tables return
        /// null.
        /// </summary>
        private static WriteQueryInfo GetWriteQuery(SqlServerParser.Tsql_fileContext tree)
        {
            UpdateInsertQueryParamsVisitor v = new UpdateInsertQueryParamsVisitor();
            System.Collections.Generic.Dictionary<string, ModifiedColumn[]> tables;

            try
            {
                tables = v.VisitTree(tree);
            }
            catch (Exception exc)
            {
                throw new StoredXSSParseException("WriteQuery: Error parsing parse tree", exc);
            }

            if (tables.Count == 1)
            {
                var kvp = tables.First();
                ModifiedColumn[] selectCols = kvp.Value;

                System.Collections.Generic.Dictionary<int, ModifiedColumn> colsByParam = new System.Collections.Generic.Dictionary<int, ModifiedColumn>();
                foreach (ModifiedColumn col in selectCols)
                {
                    // Columns sharing a ParameterIndex overwrite one another, and the last one
                    // wins.
                    colsByParam[col.ParameterIndex] = col;
                }

                return new WriteQueryInfo(colsByParam);
            }

            return null;
        }
    }
}
