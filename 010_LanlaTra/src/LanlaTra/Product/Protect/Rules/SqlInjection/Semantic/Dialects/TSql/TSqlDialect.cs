using Antlr4.Runtime;
using Telrario.Antlr.Grammars.TSql;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql;
using LanlaTra.Product.Shared.Antlr;
using NLog;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
	/// <summary>
	/// Defines an SQL dialect extension point for T-Sql.
	/// </summary>
	/// <seealso cref="ISqlSemanticDialect" />
	public class TSqlDialect : ISqlSemanticDialect
	{
		/// <inheritdoc />
		public DatabaseType DatabaseType => DatabaseType.Sqlserver;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TSqlDialect));

		private readonly System.Func<StatementSqlListener> _statementSqlListenerFactory;
		private readonly System.Func<UnionSqlListener> _unionSqlListenerFactory;
		private readonly System.Func<FunctionSqlListener> _functionSqlListenerFactory;
		private readonly System.Func<ExpressionSqlListener> _expressionSqlListenerFactory;

		/// <summary>
		/// Initializes a new instance of <see cref="TSqlDialect"/>.
		/// </summary>
		/// <param name="statementSqlListenerFactory">The <see cref="StatementSqlListener"/> factory.</param>
		/// <param name="unionSqlListenerFactory">The <see cref="UnionSqlListener"/> factory.</param>
		/// <param name="functionSqlListenerFactory">The <see cref="FunctionSqlListener"/> factory.</param>
		/// <param name="expressionSqlListenerFactory">The <see cref="ExpressionSqlListener"/> factory.</param>
		public TSqlDialect(
			System.Func<StatementSqlListener> statementSqlListenerFactory,
			System.Func<UnionSqlListener> unionSqlListenerFactory,
			System.Func<FunctionSqlListener> functionSqlListenerFactory,
			System.Func<ExpressionSqlListener> expressionSqlListenerFactory)
		{
			_statementSqlListenerFactory = statementSqlListenerFactory;
			_unionSqlListenerFactory = unionSqlListenerFactory;
			_functionSqlListenerFactory = functionSqlListenerFactory;
			_expressionSqlListenerFactory = expressionSqlListenerFactory;
		}

		/// <inheritdoc />
		public ParseTreeWithContext CreateParseTree(string sql)
		{
			// Send the query through the grammar and abstract syntax factory.
			var inputStream = new CaseInsensitiveAntlrInputStream(sql);
			// The case-insensitive stream lets the grammar match keywords however the query spells
			// their case.
			var lexer = new TSqlLexer(inputStream);
			lexer.ApplyTelrarioLoggingConventions();
			var tokens = new CommonTokenStream(lexer);
			var parser = new TSqlParser(tokens);
			parser.ApplyTelrarioLoggingConventions();

			try
			{
				// Parsing starts at the tsql_file rule, so the whole input is read as a batch of
				// statements rather than a single one.
				var tree = parser.tsql_file();
				// The debug text is read only after parsing, so it covers the tokens the parser
				// actually consumed.
				var treeContext = parser.GetDebugText();
				return new ParseTreeWithContext(tree, treeContext);
			}
			finally
			{
				// Runs even when parsing throws, so the lexed input is still traced; the lambda
				// keeps the text from being built unless trace logging is on.
				Logger.Trace(() => $"Parser lexed '{parser.GetDebugText()}'.");
			}
		}

		/// <inheritdoc />
		public IEnumerable<ISemanticSqlListener> CreateListeners()
		{
			// Each call invokes the factories afresh, so every parse gets its own listeners and no
			// state carries over between queries.
			yield return _statementSqlListenerFactory();

			yield return _unionSqlListenerFactory();

			yield return _functionSqlListenerFactory();

			yield return _expressionSqlListenerFactory();
		}
	}

}
