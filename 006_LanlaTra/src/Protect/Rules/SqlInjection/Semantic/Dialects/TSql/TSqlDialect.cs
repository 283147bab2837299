/*
 * Supplies the SQL Server dialect for semantic SQL analysis. CreateParseTree lexes and parses a
 * query with the generated T-SQL grammar and applies the shared logging conventions to both the
 * lexer and the parser. CreateListeners produces one listener each for statements, unions,
 * function calls and expressions. Those listeners collect constructs from the tree, and the caller
 * reads them back through ResolveConstructs.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    using System;
    using System.Collections.Generic;
    using global::Telrario.Antlr.Grammars.TSql;
    using Antlr4.Runtime;
    using Antlr4.Runtime.Tree;
    using Expressions;
    using global::LanlaTra.Antlr;

    public class TSqlDialect : ISqlSemanticDialect
    {
        private readonly Func<StatementSqlListener> _statementSqlListenerFactory;
        private readonly Func<UnionSqlListener> _unionSqlListenerFactory;
        private readonly Func<FunctionSqlListener> _functionSqlListenerFactory;
        private readonly Func<ExpressionSqlListener> _expressionSqlListenerFactory;

        public DatabaseType DatabaseType => DatabaseType.Sqlserver;

        public TSqlDialect(
            Func<StatementSqlListener> statementSqlListenerFactory,
            Func<UnionSqlListener> unionSqlListenerFactory,
            Func<FunctionSqlListener> functionSqlListenerFactory,
            Func<ExpressionSqlListener> expressionSqlListenerFactory)
        {
            _statementSqlListenerFactory = statementSqlListenerFactory;
            _unionSqlListenerFactory = unionSqlListenerFactory;
            _functionSqlListenerFactory = functionSqlListenerFactory;
            _expressionSqlListenerFactory = expressionSqlListenerFactory;
        }

        public IParseTree CreateParseTree(string sql)
        {
            var lexer = new TSqlLexer(new CaseInsensitiveAntlrInputStream(sql));
            lexer.ApplyTelrarioLoggingConventions();

            var parser = new TSqlParser(new CommonTokenStream(lexer));
            parser.ApplyTelrarioLoggingConventions();

            // tsql_file is the start rule invoked here, so the whole input is parsed as a single
            // file-level tree.
            return parser.tsql_file();
        }

        /// <summary>
        /// This is an iterator, so the factories run only when the sequence is enumerated. Each
        /// enumeration creates new listeners, and because listeners keep their results, the fresh
        /// instances start empty.
        /// </summary>
        public IEnumerable<ISemanticSqlListener> CreateListeners()
        {
            yield return _statementSqlListenerFactory();
            yield return _unionSqlListenerFactory();
            yield return _functionSqlListenerFactory();
            yield return _expressionSqlListenerFactory();
        }
    }
}
