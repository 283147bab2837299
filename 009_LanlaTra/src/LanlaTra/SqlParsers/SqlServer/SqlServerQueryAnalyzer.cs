/*
 * Parses T-SQL text with ANTLR and classifies it as a read (select) or write (insert/update)
 * query. The tree is parsed once and shared by both analyzers. The text's leading keyword picks
 * which analyzer runs first, and the other is the fallback when the first returns null. Analyzer
 * failures are wrapped in StoredXSSParseException, then logged, with the query text included only
 * at debug level. Both failures and unrecognized queries end as an UnsupportedQuery.
 */
using Antlr4.Runtime;
using Telrario.Antlr.Grammars.SqlServer;
using DalteNo.Logs;
using LanlaTra.Antlr;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.SqlParsers.SqlServer
{
    public static class SqlServerQueryAnalyzer
    {
        public static QueryInfo AnalyzeQuery(string sqlText)
        {
            AntlrInputStream inputStream = new AntlrInputStream(sqlText);
            SqlServerLexer sqlServerLexer = new SqlServerLexer(inputStream);
            // Removing the default listeners means lexer and parser syntax errors are reported
            // only through AntlerErrorListener, and parsing carries on with whatever tree ANTLR
            // recovers.
            sqlServerLexer.RemoveErrorListeners();
            sqlServerLexer.AddErrorListener(new AntlerErrorListener<int>(typeof(SqlServerQueryAnalyzer).Name));

            CommonTokenStream commonTokenStream = new CommonTokenStream(sqlServerLexer);
            SqlServerParser parser = new SqlServerParser(commonTokenStream);
            parser.RemoveErrorListeners();
            parser.AddErrorListener(new AntlerErrorListener<IToken>(typeof(SqlServerQueryAnalyzer).Name));
            var tsqlFile = parser.tsql_file();

            QueryInfo queryInfo = null;
            // Quick deterministic check for read query
            bool checkRead = sqlText.StartsWith("select", StringComparison.InvariantCultureIgnoreCase);

            try
            {
                if (checkRead)
                {
                    // The fallback through ?? happens only on a null result; if the first analyzer
                    // throws, control jumps to the catch and the other analyzer is never tried.
                    queryInfo = ReadQueryAnalyzer(tsqlFile) ?? WriteQueryAnalyzer(tsqlFile);
                }
                else
                {
                    queryInfo = WriteQueryAnalyzer(tsqlFile) ?? ReadQueryAnalyzer(tsqlFile);
                }
            }
            catch (StoredXSSParseException e)
            {
                if (Logging.LogLevel >= Logging.TelrarioLevel.Debug)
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
                if (Logging.LogLevel >= Logging.TelrarioLevel.Debug)
                {
                    Logging.LogWarning("AnalyzeQuery: Unhandled Exception.  Query: {0}, Exception: {1}", sqlText, e);
                }
                else
                {
                    Logging.LogWarning("AnalyzeQuery: Unhandled Exception: {0}", e);
                }
            }

            // Null here covers both a caught exception and neither analyzer recognizing the tree.
            return queryInfo ?? new UnsupportedQuery();
        }



        private static ReadQueryInfo ReadQueryAnalyzer(SqlServerParser.Tsql_fileContext tsqlFile)
        {
            PtNodeCreatorVisitor pt = new PtNodeCreatorVisitor();
            Dictionary<string, PtNodeSource> nodeSources;
            try
            {
                nodeSources = pt.VisitTree(tsqlFile);
            }
            catch (Exception e)
            {
                throw new StoredXSSParseException("ReadQuery: Error parsing parse tree", e);
            }

            // Only a tree that yields exactly one node source is treated as a single read query;
            // zero or several give null so the caller can fall back.
            if (nodeSources.Count == 0 || nodeSources.Count > 1)
            {
                return null;
            }

            // The single source must be derived, since only a derived source has output columns; a
            // lone table source is not a read result.
            DerivedNodeSource queryNode = nodeSources.Values.FirstOrDefault() as DerivedNodeSource;
            if (queryNode == null)
            {
                return null;
            }

            try
            {
                var cols = ColumnSelector.GetColumnSourcesForSelectQuery(queryNode);
                // A select with no traceable columns is not treated as a read.
                if (cols == null || cols.Count == 0)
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
        private static WriteQueryInfo WriteQueryAnalyzer(SqlServerParser.Tsql_fileContext tsqlFile)
        {
            UpdateInsertQueryParamsVisitor visitor = new UpdateInsertQueryParamsVisitor();
            Dictionary<string, ModifiedColumn[]> modifiedCols;
            try
            {
                modifiedCols = visitor.VisitTree(tsqlFile);
            }
            catch (Exception e)
            {
                throw new StoredXSSParseException("WriteQuery: Error parsing parse tree", e);
            }

            // Exactly one collected DML clause is needed. With zero or several, null is returned.
            if (modifiedCols.Count == 1)
            {
                ModifiedColumn[] cols = modifiedCols.First().Value;
                Dictionary<int, ModifiedColumn> parameters = new Dictionary<int, ModifiedColumn>();
                foreach (ModifiedColumn col in cols)
                {
                    // Parameters are keyed by their @n index. If two columns share an index, the
                    // later one wins: SET a = @0, b = @0 leaves only b under 0.
                    parameters[col.ParameterIndex] = col;
                }

                return new WriteQueryInfo(parameters);
            }

            return null;
        }
    }
}
