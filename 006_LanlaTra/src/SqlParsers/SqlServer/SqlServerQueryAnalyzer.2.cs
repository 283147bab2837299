/*
 * Classifies SQL Server query text as a read or a write and extracts its column information.
 * AnalyzeQuery parses the text once, then gives the same tree to GetReadQuery and GetWriteQuery.
 * GetReadQuery maps selected columns to base table columns through PtNodeCreatorVisitor and
 * ColumnSelector. GetWriteQuery gathers modified columns by parameter index. Failures are logged
 * and become an UnsupportedQuery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using AntlrParsers.SqlServer;
using DalteNo.Utilities;

namespace LanlaTra.SqlParsers.SqlServer
{
    // turns a query into a query info
    public static class SqlServerQueryAnalyzer
    {
        public static QueryInfo AnalyzeQuery(string sqlText)
        {
            // Parsing runs before the try block, so an exception thrown while building the tree is
            // not caught here.
            SqlServerParser parser = new SqlServerParser(new CommonTokenStream(new SqlServerLexer(new AntlrInputStream(sqlText))));
            SqlServerParser.Tsql_fileContext tree = parser.tsql_file();

            QueryInfo result = null;
            // The test is on the raw text, so leading whitespace or a comment makes it false: "
            // SELECT a FROM t" is tried as a write first, and as a read only if that gives null.
            bool looksLikeReadQuery = sqlText.StartsWith("select", StringComparison.InvariantCultureIgnoreCase);

            // try/catch in here because we often get exceptions from the antlr parser
            try
            {
                // queries starting with select are tried as reads first, everything else as writes first
                // the other kind is tried when the first one finds nothing
                if (looksLikeReadQuery)
                {
                    // If the first attempt throws, the second is never tried; the exception
                    // reaches the handlers below and the result stays null.
                    result = GetReadQuery(tree) ?? (QueryInfo)GetWriteQuery(tree);
                }
                else
                {
                    result = GetWriteQuery(tree) ?? (QueryInfo)GetReadQuery(tree);
                }
            }
            catch (StoredXSSParseException e)
            {
                // At Debug level or above, the full query text is logged along with the exception.
                if(Logging.LogLevel >= Logging.LogLevelType.Debug)
                {
                    Logging.LogWarning("AnalyzeQuery: StoredXSS parsing exception.  Query: {0}, Exception: {1}", sqlText, e);
                }
                else
                {
                    Logging.LogWarning("AnalyzeQuery: StoredXSS parsing exception: {0}", e);
                }
            }
            catch (Exception e)
            {
                if (Logging.LogLevel >= Logging.LogLevelType.Debug)
                {
                    Logging.LogWarning("AnalyzeQuery: Unhandled Exception.  Query: {0}, Exception: {1}", sqlText, e);
                }
                else
                {
                    Logging.LogWarning("AnalyzeQuery: Unhandled Exception: {0}", e);
                }
            }

            // A null result, including one left by a logged exception, becomes an
            // UnsupportedQuery.
            return result ?? new UnsupportedQuery();
        }

        private static ReadQueryInfo GetReadQuery(SqlServerParser.Tsql_fileContext tree)
        {
            PtNodeCreatorVisitor visitor = new PtNodeCreatorVisitor();
            Dictionary<string, PtNodeSource> ptTree;

            try
            {
                ptTree = visitor.VisitTree(tree);
            }
            catch (Exception e)
            {
                throw new StoredXSSParseException("ReadQuery: Error parsing parse tree", e);
            }

            // should only have one select statement in the tree
            if (ptTree.Count == 0 || ptTree.Count > 1)
            {
                // Statements are keyed by their whitespace-free text, so two identical SELECTs
                // count as one, while two different ones give null.
                return null;
            }

            // always need the outer selected query which should be a list of derived nodes
            DerivedNodeSource ptNode = ptTree.Values.FirstOrDefault() as DerivedNodeSource;
            if (ptNode != null)
            {
                try
                {
                    List<SelectedColumn[]> cols = ColumnSelector.GetColumnSourcesForSelectQuery(ptNode);
                    // An empty column list gives null so AnalyzeQuery can fall back to the other
                    // query kind.
                    if(cols == null || cols.Count == 0)
                    {
                        return null;
                    }

                    return new ReadQueryInfo(cols);
                }
                catch (Exception e)
                {
                    throw new StoredXSSParseException("ReadQuery: Error selecting columns from node", e);
                }
            }
            else return null;
        }

        private static WriteQueryInfo GetWriteQuery(SqlServerParser.Tsql_fileContext tree)
        {
            UpdateInsertQueryParamsVisitor visitor = new UpdateInsertQueryParamsVisitor();
            Dictionary<string, ModifiedColumn[]> ptTree;

            try
            {
                ptTree = visitor.VisitTree(tree);
            }
            catch (Exception e)
            {
                throw new StoredXSSParseException("WriteQuery: Error parsing parse tree", e);
            }

            // Only exactly one modifying statement is accepted; none or several give null.
            if (ptTree.Count == 1)
            {
                KeyValuePair<string, ModifiedColumn[]> setStatements = ptTree.First();
                ModifiedColumn[] setValues = setStatements.Value;

                Dictionary<int, ModifiedColumn> cols = new Dictionary<int, ModifiedColumn>();
                foreach (ModifiedColumn setCol in setValues)
                {
                    // A later column with the same ParameterIndex replaces the earlier one:
                    // indexes 0, 1, 1 leave two entries, keeping the second index-1 column.
                    cols[setCol.ParameterIndex] = setCol;
                }

                return new WriteQueryInfo(cols);
            }

            return null;
        }
    }

}
