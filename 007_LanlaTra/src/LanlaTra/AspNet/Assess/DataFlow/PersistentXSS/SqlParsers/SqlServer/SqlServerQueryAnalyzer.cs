/*
 * Parses T-SQL text into an ANTLR tree and classifies it as a read query (a single select whose
 * column sources can be resolved), a write query (a single insert or update whose columns take
 * numbered parameters), or neither. The tree is parsed once and walked by up to two visitors,
 * GetReadQuery and GetWriteQuery, tried in an order chosen from the query's first word. Errors
 * thrown while walking are logged rather than raised, so callers always get a non-null result,
 * with UnsupportedQuery when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Antlr4.Runtime;

using Telrario.Antlr.Grammars.SqlServer;
using DalteNo.Logs.Logging;
using LanlaTra.Antlr;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers.SqlServer
{
	public static class SqlServerQueryAnalyzer
	{
		public static QueryInfo AnalyzeQuery(string sqlText)
		{
			SqlServerParser.Tsql_fileContext tree;
			QueryInfo result;

			AntlrInputStream input = new AntlrInputStream(sqlText);
			SqlServerLexer lexer = new SqlServerLexer(input);
			// Replacing the default listeners sends lexer syntax errors to the named listener
			// instead of the console.
			lexer.RemoveErrorListeners();
			lexer.AddErrorListener(new AntlerErrorListener<int>("SqlServerQueryAnalyzer"));

			SqlServerParser parser = new SqlServerParser(new CommonTokenStream(lexer));
			parser.RemoveErrorListeners();
			parser.AddErrorListener(new AntlerErrorListener<IToken>("SqlServerQueryAnalyzer"));

			// Both the read and write checks walk this one tree; neither reparses the text.
			tree = parser.tsql_file();
			result = null;

			// The prefix test only sets which check runs first; text such as " select ..." with
			// leading space still reaches GetReadQuery through the fallback.
			if (sqlText.StartsWith("select", StringComparison.InvariantCultureIgnoreCase))
			{ // if this is a select statement, check for a read query and then fallback to a write query.
				try
				{
					result = GetReadQuery(tree) ?? GetWriteQuery(tree);
				}
				catch (StoredXSSParseException ex)
				{
					GlobalLogger.Debug(() => $"AnalyzeQuery: StoredXSS parsing exception.  Query: {sqlText}");
					GlobalLogger.Warn(ex, "AnalyzeQuery: StoredXSS parsing exception.");
				}
				catch (Exception ex)
				{
					GlobalLogger.Debug(() => $"AnalyzeQuery: Unhandled Exception.  Query: {sqlText}");
					GlobalLogger.Warn(ex, "AnalyzeQuery: Unhandled Exception.");
				}
			}
			else
			{ // it does NOT start with a select.  Check update/insert first, then fallback to select.
				try
				{
					result = GetWriteQuery(tree) ?? GetReadQuery(tree);
				}
				catch (StoredXSSParseException ex)
				{
					GlobalLogger.Debug(() => $"AnalyzeQuery: StoredXSS parsing exception.  Query: {sqlText}");
					GlobalLogger.Warn(ex, "AnalyzeQuery: StoredXSS parsing exception.");
				}
				catch (Exception ex)
				{
					GlobalLogger.Debug(() => $"AnalyzeQuery: Unhandled Exception.  Query: {sqlText}");
					GlobalLogger.Warn(ex, "AnalyzeQuery: Unhandled Exception.");
				}
			}

			// Null from both checks, or an exception, becomes UnsupportedQuery.
			return result ?? new UnsupportedQuery();
		}

		/// <summary>
		/// Returns a read query, or null if the query is not a read issue.
		/// </summary>
		/// <param name="tree"></param>
		/// <returns></returns>
		private static ReadQueryInfo GetReadQuery(SqlServerParser.Tsql_fileContext tree)
		{
			PtNodeCreatorVisitor visitor = new PtNodeCreatorVisitor();
			Dictionary<string, PtNodeSource> nodesTable;
			try
			{
				nodesTable = visitor.VisitTree(tree);
			}
			catch (Exception ex)
			{
				// Wrapping lets AnalyzeQuery log visitor failures under the StoredXSS parsing
				// message.
				throw new StoredXSSParseException("ReadQuery: Error parsing parse tree", ex);
			}
			// Only a single node source is handled; several statements yield null so the write
			// check can run.
			if (nodesTable.Count == 1)
			{
				if (nodesTable.Values.FirstOrDefault() is DerivedNodeSource selectNode)
				{
					try
					{
						List<SelectedColumn[]> columnList = ColumnSelector.GetColumnSourcesForSelectQuery(selectNode);
						// Null rather than an empty ReadQueryInfo lets the caller's ?? fallback
						// try the write check.
						if (columnList == null || columnList.Count == 0)
						{
							return null;
						}
						else
						{
							return new ReadQueryInfo(columnList);
						}
					}
					catch (Exception ex)
					{
						throw new StoredXSSParseException("ReadQuery: Error selecting columns from node", ex);
					}
				}
			}
			return null;
		}
		private static WriteQueryInfo GetWriteQuery(SqlServerParser.Tsql_fileContext tree)
		{
			UpdateInsertQueryParamsVisitor visitor = new UpdateInsertQueryParamsVisitor();
			Dictionary<string, ModifiedColumn[]> queryParams;
			try
			{
				queryParams = visitor.VisitTree(tree);
			}
			catch (Exception ex)
			{
				throw new StoredXSSParseException("WriteQuery: Error parsing parse tree", ex);
			}
			// Exactly one insert or update clause is required; zero or several return null.
			if (queryParams.Count == 1)
			{
				Dictionary<int, ModifiedColumn> queries = new Dictionary<int, ModifiedColumn>();
				ModifiedColumn[] columns = queryParams.First().Value;
				for (int i = 0; i < columns.Length; i++)
				{
					ModifiedColumn column = columns[i];
					// Keyed by parameter index, so a repeated index keeps the later column:
					// "update t set a=@0, b=@0" maps 0 to b.
					queries[column.ParameterIndex] = column;
				}
				return new WriteQueryInfo(queries);
			}
			return null;
		}
	}
}
